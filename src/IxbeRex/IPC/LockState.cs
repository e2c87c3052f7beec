namespace IxbeRex.IPC
{
    /// <summary>
    /// UNLOCKABLE means the resource is currently locked and so can be unlocked; it does not mean
    /// it cannot be locked.
    /// </summary>
    public enum LockState
    {
        UNKNOWN, // NotAttempted, Locking, UnlockingOnClose
        LOCKABLE, // Unlocked
        UNLOCKABLE, // Locked
        LOCKED // map AcquiredLockedFile or AcquiredLockedFileUnder, not for ExcludedLocked
    }
}
