/*
 * Shows a login window that yields an optional auth code for an organization, blocking the caller
 * until the window finishes. Each call is gated on availability and on a non-blocking exclusive
 * lock, so at most one prompt runs at a time and an overlapping caller gets an empty result
 * instead of a second window. The window in use is kept in a volatile field so Dismiss, possibly
 * on another thread, can cancel it; creation and dismissal share a lock from the base class.
 */
using RenvaLia.Discovery;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Util;
using AlbeRix.StorageProvider.WorkDocs.Auth.View;
using AlbeRix.Util;
using AlbeRix.WorkDocs.Auth.Util;
using AlbeRix.WorkDocs.View;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Diagnostics;
using System.Threading;

namespace AlbeRix.WorkDocs.Auth
{
    public class UIAuthCodeProvider : UISecretsProvider, IAuthCodeProvider
    {
        protected static readonly ILog LOG = LogManager.GetLogger(typeof(UIAuthCodeProvider));

        private readonly Func<IAuthWindow<Optional<String>>> authWindowFactory;
        private readonly Func<OrganizationInfo, Func<bool>, Action<Optional<String>>, object> loginViewFactory;
        private volatile IAuthWindow<Optional<String>> authWindow;

        public UIAuthCodeProvider(ITaskExecutor executor, Func<bool> canChangeSiteId, Stopwatch timeSpentOnUI, IAvailabilityTracker tracker, Func<bool> okToAutoCloseLoginWindow, IMetricsReporter metricsReporter) : this(
            authWindowFactory: () => new AuthWindow<Optional<String>>(executor, tracker, okToAutoCloseLoginWindow, metricsReporter),
            canChangeSiteId: canChangeSiteId,
            timeSpentOnUI: timeSpentOnUI,
            loginViewFactory: (orgInfo, changeSiteId, authCodeHandler) => new LoginView(orgInfo, canChangeSiteId, authCodeHandler, metricsReporter),
            availabilityTracker: tracker)
        {
        }

        internal UIAuthCodeProvider(Func<IAuthWindow<Optional<String>>> authWindowFactory, Func<bool> canChangeSiteId, Stopwatch timeSpentOnUI, Func<OrganizationInfo, Func<bool>, Action<Optional<String>>, object> loginViewFactory, IAvailabilityTracker availabilityTracker) : base(canChangeSiteId, timeSpentOnUI, availabilityTracker)
        {
            this.loginViewFactory = loginViewFactory;
            this.authWindowFactory = authWindowFactory;
        }

        /// <summary>
        /// Returns false here; because the method is virtual, a subclass can report itself as an
        /// SSO provider.
        /// </summary>
        public virtual Boolean IsSsoProvider()
        {
            return false;
        }

        public Optional<string> AcquireAuthToken(OrganizationInfo orgInfo)
        {
            // Only the UNAUTHENTICATED reason is ignored here; any other unavailability returns
            // empty without showing a window.
            if (!availabilityTracker.IsAvailableExcept(UnavailableReason.UNAUTHENTICATED))
            {
                LOG.Warn("UIAuthCodeProvider AcquireAuthToken will not emit login prompt due to unavailibility reasons.");;
                return Optional.empty<String>();
            }

            // TryEnter without a timeout returns at once, so while one prompt is open a second
            // caller falls through to the de-dup path below and gets an empty result.
            if (Monitor.TryEnter(acquireAuthTokenExclusiveLock))
            {
                try
                {
                    LOG.Info("WorkDocs.Auth - Prompting for auth code...");
                    authWindow = CreateAuthWindow();
                    // Result blocks until the prompt's task completes and wraps any fault in an
                    // AggregateException.
                    return authWindow.Prompt(
                       timeSpentOnUI,
                       (window, handler) => loginViewFactory(orgInfo, canChangeSiteId, handler)).Result;
                }
                catch (AggregateException e)
                {
                    AggregateException flattenedAsyncException = e.Flatten();
                    // If any flattened inner exception is a TaskCanceledException, the predicate
                    // throws LoginCanceledException out of Handle. Otherwise every predicate
                    // returns false, and Handle throws a new AggregateException holding the
                    // unhandled ones.
                    flattenedAsyncException.Handle(exception =>
                    {
                        if (exception is System.Threading.Tasks.TaskCanceledException)
                        {
                            throw new LoginCanceledException("Login canceled", e.InnerException);
                        }
                        return false;
                    });
                    throw flattenedAsyncException;
                }
                finally
                {
                    // The lock is released in finally, so a cancelled or failed prompt does not
                    // leave later logins permanently de-duplicated.
                    Monitor.Exit(acquireAuthTokenExclusiveLock);
                }
            }

            LOG.Info("WorkDocs.Auth - De-duping since there is an Auth Windows still open...");
            return Optional.empty<String>();
        }

        private IAuthWindow<Optional<String>> CreateAuthWindow()
        {
            lock (authWindowSemaphore)
            {
                return authWindowFactory();
            }
        }

        public void Dismiss()
        {
            lock (authWindowSemaphore)
            {
                // The field is not cleared after a prompt returns, so this calls CancelPrompt on
                // the most recently created window even when that prompt has finished.
                if (authWindow != null)
                {
                    LOG.Info("WorkDocs.Auth - Attempt to dismiss auth windows...");
                    authWindow.CancelPrompt();
                }
            }
        }

    }
}
