using System;

namespace RenvaLia.Util
{
    
    /// <summary>
    /// An intentionally package-private class to facilitate implementation of 'subscription' / 'observables' pattern
    /// </summary>
    class Unsubscriber : IDisposable
    {
        private readonly Action _unsubscribe;

        public Unsubscriber(Action unsubscribeAction)
        {
            // A null action is stored as-is and only fails when disposed.
            _unsubscribe = unsubscribeAction;
        }
        
        /// <summary>
        /// Nothing guards against repeat calls; each Dispose invokes the action again.
        /// </summary>
        public void Dispose()
        {
            _unsubscribe.Invoke();
        }
    }
}
