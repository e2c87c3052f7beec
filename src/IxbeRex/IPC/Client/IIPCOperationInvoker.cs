/*
 * Runs a caller-supplied operation against an IPC service of type P, with or without a result.
 */
using System;

using IxbeRex.IPC.Service.Base;

namespace IxbeRex.IPC.Client
{
    /// <summary>
    /// P is covariant, so an invoker for a derived service can be used where one for a base service
    /// is expected.
    /// </summary>
    public interface IIPCOperationInvoker<out P> where P : IBaseIPCService
    {
        void InvokeIpcServer(Action<P> serverOperation);

        T InvokeIpcServer<T>(Func<P, T> serverOperation);
    }
}
