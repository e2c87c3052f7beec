using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using IxbeRex.Util;

namespace RenvaLia.Util
{
    /// <summary>
    /// This is a generic class that can handle notification between friends.
    /// Interested parties can subscribe to delegates to be notified
    /// when the state is changed.
    /// </summary>
    public class Observable<T> : IObservable<T>
    {
        /// <summary>
        /// Used as a concurrent set, and the bool value is ignored. Subscribing the same observer
        /// twice leaves a single entry.
        /// </summary>
        private readonly ConcurrentDictionary<IObserver<T>, bool> observers = new ConcurrentDictionary<IObserver<T>, bool>();
        private T previousEvent;

        /// <summary>
        /// Subscribes the observer to state change events.
        /// </summary>
        public IDisposable Subscribe(IObserver<T> observer)
        {
            observers.TryAdd(observer, true);
            return new Unsubscriber(() =>
            {
                bool tmp;
                observers.TryRemove(observer, out tmp);
            });
        }

        /// <summary>
        /// Notify all subscribed delegates that the state changed.
        /// </summary>
        public void Notify(T newEvent)
        {
            // The lock serializes the duplicate check, the update and the fan-out across Notify
            // calls. Subscribe and unsubscribe do not take it.
            lock (observers)
            {
                // Consecutive equal events are dropped. The first event is compared against
                // default(T), so for an Observable<int> a first Notify(0) sends nothing. A null
                // reference event throws here.
                if (newEvent.Equals(previousEvent))
                {
                    return;
                }

                previousEvent = newEvent;

                foreach (IObserver<T> observer in observers.Keys)
                {
                    Functions.RunSafely(() => observer.OnNext(newEvent));
                }
            }
        }
    }
}
