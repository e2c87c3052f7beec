
/*
 * Immutable pair of a lock id and the user id of its owner, both public readonly fields.
 */
using IxbeRex.Native;
using IxbeRex.Util;

using log4net;

namespace RenvaLia.Cache.Model
{
    public class ResourceLock
    {
        public readonly string LockId;
        public readonly string OwnerUserId;

        public ResourceLock(string lockId, string ownerUserId)
        {
            this.LockId = lockId;
            this.OwnerUserId = ownerUserId;
        }
    }
}
