using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace AlbeRix.WorkDocs.Auth.Util
{
    /// <summary>
    /// A window that asks the user to sign in; its task completes with what the user entered.
    /// </summary>
    public interface IAuthWindow<T>
    {
        /// <param name="timeSpentOnUI">runs while the window is shown</param>
        /// <param name="viewFactory">the view of the window, given the window and the handler of the result</param>
        /// <returns>the result; canceled when the user closes the window</returns>
        Task<T> Prompt(Stopwatch timeSpentOnUI, Func<Window, Action<T>, object> viewFactory);

        void CancelPrompt();
    }
}
