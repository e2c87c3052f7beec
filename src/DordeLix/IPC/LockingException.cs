/*
 * Defines a WCF fault exception carrying a message, plus a derived resource-locked type that
 * callers can catch on its own.
 */
using System.ServiceModel;

namespace DordeLix.IPC
{
    public class LockingException : FaultException
    {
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
