using System;
using IxbeRex.Util;

namespace RenvaLia.Reference
{
    /// <summary>
    /// Counts the references held on keys and runs actions only while, or once, a key is not referenced.
    /// </summary>
    public interface IReferenceManager<K>
    {
        T TakeReference<T>(K key, out string referenceId, Func<string, T> action);

        T TakeReference<T>(K key, string referenceId, Func<T> action);

        void ReleaseReference(K key, string referenceId);

        bool ExecuteUnlessIsReferenced(K key, Action criticalAction);

        bool ExecuteUnlessIsReferenced(K key, Func<K, bool> referencedDecider, Action criticalAction);

        bool ExecuteUnlessIsReferenced(K key, Func<K, Optional<K>> ancestorSupplier, Action criticalAction);

        bool ExecuteUnlessIsReferenced(K key, Func<K, Optional<K>> ancestorSupplier, Func<K, bool> referencedDecider, Action criticalAction);

        void ExecuteWhenNoLongerReferenced(K key, Action action);

        void DisableReferenceTracking();

        void EnableReferenceTracking();
    }

    /// <summary>
    /// References on the relative paths that have journal entries waiting to be synchronized.
    /// </summary>
    public interface IJournalChangeReferenceManager : IReferenceManager<string>
    {
    }
}
