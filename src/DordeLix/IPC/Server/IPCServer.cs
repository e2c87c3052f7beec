/*
 * Server contract that exposes a service of type S, started by Start, which returns an R.
 */
using System;

using IxbeRex.IPC.Service.Base;

namespace DordeLix.IPC.Server
{
    public interface IPCServer<S, R> : IDisposable where S : IBaseIPCService
    {
        S Service { get; }
        R Start();
    }
}
