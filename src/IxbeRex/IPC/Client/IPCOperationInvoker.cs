/*
 * Reuses one IPC client across calls and replaces it after any failure, retrying once with a fresh
 * client.
 */
using IxbeRex.IPC.Service.Base;
using IxbeRex.Util;
using System;

namespace IxbeRex.IPC.Client
{
    public class IPCOperationInvoker<P> : IIPCOperationInvoker<P> where P : IBaseIPCService
    {
        private Func<P> ipcClientProvider;
        private P ipcClient;

        public IPCOperationInvoker(Func<P> ipcClientProvider)
        {
            this.ipcClientProvider = ipcClientProvider;
        }

        public void InvokeIpcServer(Action<P> serverOperation)
        {
            InvokeIpcServer(serverOperation.ToFunc());
        }

        /// <summary>
        /// With a cached client, any exception drops it and the operation runs again on a new
        /// client from the provider. So an operation can run twice; the second attempt's exceptions
        /// reach the caller. With no cached client, one is created first.
        /// </summary>
        public virtual T InvokeIpcServer<T>(Func<P, T> serverOperation)
        {
            if (ipcClient != null) {
                try {
                    return serverOperation.Invoke(ipcClient);
                }
                catch {
                    ipcClient = default(P);
                }
            }

            ipcClient = ipcClientProvider.Invoke();
            return serverOperation.Invoke(ipcClient);
        }
    }
}
