using RenvaLia.Util;
using AlbeRix.Util;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AlbeRix.View;
using IxbeRex;
using RenvaLia;

namespace AlbeRix.WorkDocs.Auth.Util
{
    /// <summary>
    /// A manual-reset Task that represents a window that was UX-rendered to prompt for
    /// user credentials.
    /// When the promise completes, the UX will be gone.
    /// </summary>
    ///
    /// <remarks>
    /// Usage: AuthWindow.Prompt(viewFactory).continueWith(onAuthenticated)
    /// where viewFactory is a function that returns a WPF View Element of the right kind
    /// and onAuthenticated is an action that will be invoked after the user is done with the
    /// authentication window.
    /// </remarks>
    ///
    /// <typeparam name="T">
    /// Represents the type of the response, which also signals that the user successfully authenticated and proceeded.
    /// A task that gets 'cancelled' represents the user having cancelled the authentication and aborted the login attempt.
    /// A task that has exceptions represents a failure to authenticate after some error.
    /// </typeparam>
    public class AuthWindow<T> : IAuthWindow<T>
    {
        private static readonly String WINDOW_TITLE = StringResources.Application_Name;
        private static readonly String CANCEL_DIALOG_TITLE = StringResources.Login_Cancelation_Title;
        private static readonly String CANCEL_DIALOG_MESSAGE = StringResources.Login_Cancelation_Prompt;

        private readonly Func<bool> okToAutoCloseLoginWindow;

        /// <summary>
        /// Determines whether it's OK to close the window.
        /// returns true if the taskCompletionSource is completed, e.g. the user logged in.
        /// </summary>
        protected bool okToCloseTheWindow => task.Task.IsCompleted && !task.Task.IsFaulted;

        private readonly TaskCompletionSource<T> task = new TaskCompletionSource<T>();

        /// <summary>
        /// The single task executor, never null.
        /// </summary>
        private readonly ITaskExecutor executor;

        /// <summary>
        /// The availability tracker.
        /// </summary>
        private readonly IAvailabilityTracker availabilitytracker;

        /// <summary>
        /// The current window, if available.
        /// Only read/write in the executor.
        /// Any window usage should be synchronized on windowSemaphore.
        /// </summary>
        private volatile Window window;
        private readonly object windowSemaphore = new object();
        private readonly IMetricsReporter metricsReporter;

        public AuthWindow(ITaskExecutor executor, IAvailabilityTracker tracker, Func<bool> canAutoCloseLoginWindow,
            IMetricsReporter metricsReporter)
        {
            this.executor = executor;
            this.availabilitytracker = tracker;
            this.okToAutoCloseLoginWindow = canAutoCloseLoginWindow;
            this.metricsReporter = metricsReporter;
        }

        public Task<T> Prompt(Stopwatch timeSpentOnUI, Func<Window, Action<T>, object> viewFactory)
        {
            // Stop measuring time on authentication UIs once the prompt has completed.
            task.Task.ContinueWith(t => timeSpentOnUI.Stop());

            executor.Submit(() =>
            {
                window = CreateWindow();

                OnStatusChange statusChangeHandler = (IAvailabilityTracker sender, IImmutableSet<UnavailableReason> reasons) =>
                {
                    if (!okToAutoCloseLoginWindow() || reasons.Count == 0 ||
                    (reasons.Count == 1 && reasons.Contains(UnavailableReason.USER_SELECTED_OFFLINE_MODE)))
                    {
                        return;
                    }
                    CancelPrompt();
                };

                availabilitytracker.StatusChanged += statusChangeHandler;
                try
                {
                    window.Content = viewFactory(window, result =>
                    {
                        task.SetResult(result);
                        window.Close();
                    });

                    // Resume measuring time on authentication UIs.
                    timeSpentOnUI.Start();

                    MetricsUtils.Instrument(metricsReporter.CreateReport("PromptDisplayed"), "AuthWindow.local", () => ShowDialog(window), false);
                }
                catch (Exception e)
                {
                    task.SetException(e);
                }
                finally
                {
                    availabilitytracker.StatusChanged -= statusChangeHandler;
                    if (window.Content is IDisposable)
                    {
                        (window.Content as IDisposable).Dispose();
                    }

                    // Because we are relying on window.Close() to transition us to the final state at the end of sign in, it's still
                    // possible the window.Close() happened without throwing an exception. Make sure we set a final state here.
                    task.TrySetCanceled();
                }
            });

            return task.Task;
        }

        private Window CreateWindow()
        {
            lock (windowSemaphore)
            {
                Window aWindow = new Window
                {
                    Title = WINDOW_TITLE,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                };

                aWindow.Closing += ClosingEventHandler;
                aWindow.Closed += ClosedEventHandler;
                return aWindow;
            }
        }

        private void CloseWindow()
        {
            lock (windowSemaphore)
            {
                if (window != null)
                {
                    Functions.RunSafely(() => window.Close(), true);
                }
            }
        }

        public void CancelPrompt()
        {
            executor.Execute(() =>
            {
                task.TrySetCanceled();
                CloseWindow();
            });
        }

        protected virtual void ShowDialog(Window window)
        {
            window.ShowDialog();
        }

        protected virtual void ClosingEventHandler(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!okToCloseTheWindow)
            {
                MessageBoxResult result = MessageBox.Show((Window)sender, CANCEL_DIALOG_MESSAGE, CANCEL_DIALOG_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Hand);
                e.Cancel = result == MessageBoxResult.No;
            }
        }

        protected virtual void ClosedEventHandler(Object sender, EventArgs e)
        {
            if (!okToCloseTheWindow)
            {
                WorkDriveClient.ExitApp();
            }
        }
    }
}
