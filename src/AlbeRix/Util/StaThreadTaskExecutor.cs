/*
 * Runs work on a WPF Dispatcher. Void actions are queued asynchronously without waiting, while
 * value-returning functions block the caller until the dispatcher has run them and the result
 * comes back.
 */
using log4net;
using System;

using System.Windows.Threading;

namespace AlbeRix.Util
{
    public class StaThreadTaskExecutor : ITaskExecutor, IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(StaThreadTaskExecutor));

        private readonly Dispatcher dispatcher;

        public StaThreadTaskExecutor(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public bool Execute(Action action)
        {
            // Always go to event queue. Don't execute inline
            Submit(action);
            // Returns true as soon as the action is queued, before it has run.
            return true;
        }

        public T Execute<T>(Func<T> func)
        {
            return dispatcher.Invoke(func);
        }

        public void Submit(Action action)
        {
            dispatcher.InvokeAsync(action);
        }

        public void Dispose()
        {
        }
    }
}
