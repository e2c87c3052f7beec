/*
 * Collects disposables from any thread in a concurrent bag and disposes all of them together,
 * running each Dispose through Functions.RunSafely.
 */
using IxbeRex.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AlbeRix.Util
{
    public class Disposal : IDisposable
    {
        private readonly ConcurrentBag<IDisposable> disposables = new ConcurrentBag<IDisposable>();

        public void AddAll<T>(IEnumerable<T> disposables) where T : IDisposable
        {
            foreach (T disposable in disposables)
            {
                Add(disposable);
            }
        }

        public T Add<T>(T disposable) where T : IDisposable
        {
            disposables.Add(disposable);
            // Returns its argument, so a caller can register and assign in one expression.
            return disposable;
        }

        public void Dispose()
        {
            foreach (IDisposable disposable in disposables)
            {
                Functions.RunSafely(disposable.Dispose);
            }
        }
    }
}
