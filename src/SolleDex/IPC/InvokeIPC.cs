using System;
using DordeLix.IPC;
using DordeLix.IPC.Client;

namespace SolleDex.IPC
{
    public class InvokeIPC
    {
        private IWDIPCService ipcClient;

        public T InvokeIpcServer<T>(Func<IWDIPCService, T> serverOperation)
        {
            // Tries to establish server connection using available client instance.
            if (ipcClient != null)
            {
                try
                {
                    return serverOperation(ipcClient);
                }
                catch
                {
                    ipcClient = null;
                }
            }

            // If an attempt to operate fails, re-establish a new ipc client connection and try again.
            ipcClient = IPCServiceClientFactory.Instantiate<IWDIPCService>();
            return serverOperation(ipcClient);
        }
    }
}
