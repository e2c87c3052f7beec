using System.Security.Permissions;
using System.ServiceModel;

namespace DordeLix.IPC
{
    /// <summary>
    /// Raised when a client attempts to lock a resource and the attempt failed.
    /// </summary>
    public class LockingException : FaultException
    {
        /// <summary>
        /// Deriving from FaultException lets this travel to the client as the declared fault on
        /// Lock and Unlock.
        /// </summary>
        public LockingException(string message) : base(message)
        {
        }
    }

    public class ResourceLockedException : LockingException
    {
        public ResourceLockedException(string message) : base(message)
        {
        }
    }
}
