using log4net;
using System;
using System.Collections.Generic;
using IxbeRex.Util;
using EvmeLor;
namespace RenvaLia.Reference
{
    /// <summary>
    /// <para>Provides confidence that certain operations that are done while holding a reference
    /// are done safely with respect to removal of that reference. Example use: </para>
    /// <code>
    /// int myRefId = somePathLikeObject.getId();
    /// 
    /// // take the reference (reference count is now == 1).
    /// TakeReference(myRefId);
    /// 
    /// // do something with the resource.
    /// DoSomething(refId);
    /// 
    /// // release the reference (reference count is now == 0).
    /// ReleaseReference(myRefId);
    /// 
    /// // this will run 100% of the time, even if another thread tries to take a reference.
    /// ExecuteWhenNoLongerReferenced(myRefId, delegate {
    ///     AnotherThread.Terminate();
    ///     Delete(myRefId);
    ///     Console.Write("No Threads touching:  +  myRefId);
    /// });
    /// </code>
    /// </summary> 
    /// <typeparam name="K">
    ///            A key that has stable Equals() and GetHashCode() semantics. </typeparam>
    public class ReferenceCountSynchronizationManager<K> : IReferenceManager<K>
    {
        // Locked on by combination of *ref* and *removeRef*. If a thread is in a
        // synchronized block using this lock, the reference count will not change.
        private readonly object ReferenceDataLock = new object();

        protected readonly IDictionary<K, ISet<string>> pathToReferenceCount = new Dictionary<K, ISet<string>>();

        /// <summary>
        /// A map of key->unreferenced-actions. 
        /// </summary>
        private readonly IDictionary<K, LinkedList<Action>> pathToUnreferencedAction = new Dictionary<K, LinkedList<Action>>();

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ReferenceCountSynchronizationManager<K>));

        /// <summary>
        /// The key which operations are actively locked from adding actions during an exec.
        /// <p>
        /// This is necessary to avoid infinite loops where an action during exec, during ref-release:
        /// adds a new action, causing that action to exec, causing that action to add another action.
        /// In that particular case, the second action should be rejected.
        /// </p>
        /// </summary>
        private K keyLockedFromAddingUnreferencedActions;

        private bool runningUnreferencedActions = false;

        protected bool isReferenceCountingDisabled = false;

        public T TakeReference<T>(K key, out string referenceId, Func<string, T> action)
        {
            var refId = referenceId = Helpers.NewGuid();
            return TakeReference<T>(key, refId, () => action.Invoke(refId));
        }

        public T TakeReference<T>(K key, string referenceId, Func<T> action)
        {
            updateReferenceCount(key, UpdateRefOperation.ADD, referenceId);
            try
            {
                return action.Invoke();
            }
            catch (Exception)
            {
                ReleaseReference(key, referenceId);
                throw;
            }
        }

        public void ReleaseReference(K key, string referenceId)
        {
            updateReferenceCount(key, UpdateRefOperation.REMOVE, referenceId);
        }

        protected virtual void updateReferenceCount(K key, UpdateRefOperation operation, string referenceId)
        {
            if (isReferenceCountingDisabled)
            {
                return;
            }

            executeOnLock(key, () =>
            {
                ISet<string> references;
                if (!pathToReferenceCount.TryGetValue(key, out references))
                {
                    pathToReferenceCount[key] = references = new HashSet<string>();
                }
                if (operation == UpdateRefOperation.ADD)
                {
                    references.Add(referenceId);
                }
                else if (!references.Remove(referenceId))
                {
                    throw new OverflowException(string.Format("referenceId='{0}', key='{1}'",
                            referenceId, key));
                }

                if (references.Count == 0)
                {
                    performUnreferencedActions(key);
                }
            });
        }

        private void performUnreferencedActions(K key)
        {
            executeOnLock(key, () =>
            {
                K previousLockedKey = keyLockedFromAddingUnreferencedActions;
                bool wasRunningUnreferencedActions = runningUnreferencedActions;
                keyLockedFromAddingUnreferencedActions = key;
                runningUnreferencedActions = true;
                try
                {
                    ISet<string> references;
                    while (pathToReferenceCount.TryGetValue(key, out references) // yes there is this key
                            && references.Count == 0) // yes still no refs
                    {
                        LinkedList<Action> actions;
                        if (!pathToUnreferencedAction.TryGetValue(key, out actions)
                            || actions.First == null)
                        {
                            break; // there are no more actions and we bail out
                        }
                        Action nextAction = actions.First.Value;
                        actions.RemoveFirst();
                        executeActionSafely(nextAction);
                    }
                }
                finally
                {
                    runningUnreferencedActions = wasRunningUnreferencedActions;
                    keyLockedFromAddingUnreferencedActions = previousLockedKey;
                }
            });
        }

        private static void executeActionSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LOG.Warn("Action failed", e);
            }
        }

        public bool ExecuteUnlessIsReferenced(K key, Action criticalAction)
        {
            return ExecuteUnlessIsReferenced(key, k => false, criticalAction);
        }

        public bool ExecuteUnlessIsReferenced(K key, Func<K, bool> referencedDecider, Action criticalAction)
        {
            bool result = false;

            executeOnLock(key, () =>
            {
                if (referencedDecider(key))
                {
                    result = false;
                    return;
                }

                ISet<string> references;
                if (!pathToReferenceCount.TryGetValue(key, out references) || references.Count == 0)
                {
                    criticalAction();
                    result = true;
                }
                else
                {
                    result = false;
                }
            });

            return result;
        }

        public bool ExecuteUnlessIsReferenced(K key, Func<K, Optional<K>> ancestorSupplier, Action criticalAction)
        {
            return ExecuteUnlessIsReferenced(key, ancestorSupplier, k => false, criticalAction);
        }

        /// <summary> 
        /// This overload checks all the ancestors first, as well as enforces recursive locking
        /// during the operation. 
        /// </summary>
        public bool ExecuteUnlessIsReferenced(K key, Func<K, Optional<K>> ancestorSupplier,
            Func<K, bool> referencedDecider, Action criticalAction)
        {
            bool result;
            Optional<K> ancestor = ancestorSupplier(key);

            if (ancestor.HasValue)
            {
                result = false;
                // IE, there is a parent. every parent checks every other parent.
                ExecuteUnlessIsReferenced(key, referencedDecider, () =>
                {
                    // aka here we do lockChecker(lockChecker(actualPath))
                    result = ExecuteUnlessIsReferenced(ancestor.Value, ancestorSupplier, referencedDecider, criticalAction);
                });

                return result;
            }

            // lastly, check this path alone.
            return ExecuteUnlessIsReferenced(key, referencedDecider, criticalAction);
        }

        public void ExecuteWhenNoLongerReferenced(K key, Action action)
        {
            executeOnLock(key, () =>
            {
                if (runningUnreferencedActions && key.Equals(keyLockedFromAddingUnreferencedActions))
                {
                    throw new InvalidOperationException("Cannot add new un-referenced action inside of another un-referenced action.");
                }

                // First check to see if this resource is not already being referenced
                if (ExecuteUnlessIsReferenced(key, action))
                {
                    return;
                }

                // Otherwise this resource is still being referenced, so put
                // the action into the wait queue

                LinkedList<Action> actions;
                if (!pathToUnreferencedAction.TryGetValue(key, out actions))
                {
                    actions = new LinkedList<Action>();
                    pathToUnreferencedAction[key] = actions;
                }

                // now that we surely have a list, add the action
                actions.AddLast(action);
            });
        }

        protected void executeOnLock(K key, Action criticalAction)
        {
            Profiler.BeforeLock();
            lock (ReferenceDataLock)
            {
                Profiler.AfterLock();
                criticalAction();
            }
        }

        public void DisableReferenceTracking()
        {
            isReferenceCountingDisabled = true;
        }

        public void EnableReferenceTracking()
        {
            isReferenceCountingDisabled = false;
        }

        protected enum UpdateRefOperation
        {
            ADD, REMOVE
        }
    }
}
