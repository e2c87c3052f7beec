using System;
using System.Windows.Threading;

namespace AlbeRix.Util
{
    /// <summary>
    /// Runs work on the dispatcher of the application's main thread; work from that thread runs at once.
    /// </summary>
    public class MainDispatcherTaskExecutor : ITaskExecutor
    {
        private readonly Dispatcher dispatcher;

        public MainDispatcherTaskExecutor(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public bool Execute(Action action)
        {
            dispatcher.Invoke(action);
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
    }
}
