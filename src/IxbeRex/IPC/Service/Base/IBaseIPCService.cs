using System.ServiceModel;

namespace IxbeRex.IPC.Service.Base
{
    /// <summary>
    /// Base of the IPC service contracts: the servers host them and the clients are created for them.
    /// A contract without operations of its own: Mono's WCF describes a hosted contract only if each interface it
    /// extends is a contract.
    /// </summary>
    [ServiceContract]
    public interface IBaseIPCService
    {
    }
}
