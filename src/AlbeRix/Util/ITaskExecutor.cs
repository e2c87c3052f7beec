using System;

namespace AlbeRix.Util
{
    /// <summary>
    /// Runs work on the thread that owns the user interface.
    /// </summary>
    public interface ITaskExecutor
    {
        /// <summary>
        /// Runs the action and waits for it.
        /// </summary>
        /// <returns>true once the action ran</returns>
        bool Execute(Action action);

        /// <summary>
        /// Runs the function and waits for its result.
        /// </summary>
        T Execute<T>(Func<T> func);

        /// <summary>
        /// Queues the action and returns at once.
        /// </summary>
        void Submit(Action action);
    }
}
