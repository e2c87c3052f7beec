namespace IxbeRex.IPC.Service.Base
{
    /// <summary>
    /// Base of the IPC service contracts: the servers host them and the clients are created for them.
    /// </summary>
    public interface IBaseIPCService
    {
    }
}
