/*
 * Shows a login window that yields an optional refresh-with-auth-code response for an
 * organization, blocking the caller until the window completes. Availability and a non-blocking
 * exclusive lock gate each request, so only one prompt is open at a time and overlapping callers
 * get an empty result. Each login view is chosen as it is built: a WebView2-based view if a
 * WebView2 runtime is found, otherwise a federated view. Dismiss cancels the window last stored in
 * the volatile field, under the shared window lock.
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
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.Threading;

namespace AlbeRix.WorkDocs.Auth
{
    public class UIRefreshTokenProvider : UISecretsProvider, IRefreshTokenProvider
    {
        protected readonly Func<IAuthWindow<Optional<RefreshWithAuthCodeResponse>>> authWindowFactory;
        private readonly Func<OrganizationInfo, Func<bool>, Action<Optional<RefreshWithAuthCodeResponse>>, object> loginViewFactory;
        protected static readonly ILog LOG = LogManager.GetLogger(typeof(UIRefreshTokenProvider));

        private volatile IAuthWindow<Optional<RefreshWithAuthCodeResponse>> authWindow;

        public UIRefreshTokenProvider(ITaskExecutor executor, Func<bool> canChangeSiteId, Stopwatch timeSpentOnUI, IAvailabilityTracker tracker, Func<bool> okToAutoCloseLoginWindow, IMetricsReporter metricsReporter) : this(
       authWindowFactory: () => new AuthWindow<Optional<RefreshWithAuthCodeResponse>>(executor, tracker, okToAutoCloseLoginWindow, metricsReporter),
       canChangeSiteId: canChangeSiteId,
       timeSpentOnUI: timeSpentOnUI,
       loginViewFactory: CreateLoginViewFactory(metricsReporter),
       availabilityTracker: tracker)
        {
        }

        internal UIRefreshTokenProvider(Func<IAuthWindow<Optional<RefreshWithAuthCodeResponse>>> authWindowFactory, Func<bool> canChangeSiteId, Stopwatch timeSpentOnUI, Func<OrganizationInfo, Func<bool>, Action<Optional<RefreshWithAuthCodeResponse>>, object> loginViewFactory, IAvailabilityTracker availabilityTracker) : base(canChangeSiteId, timeSpentOnUI, availabilityTracker)
        {
            this.loginViewFactory = loginViewFactory;
            this.authWindowFactory = authWindowFactory;
        }

        public Optional<RefreshWithAuthCodeResponse> AcquireRefreshToken(OrganizationInfo orgInfo)
        {
            // Only UNAUTHENTICATED is tolerated; any other unavailability reason returns empty
            // without opening a window.
            if (!availabilityTracker.IsAvailableExcept(UnavailableReason.UNAUTHENTICATED))
            {
                LOG.Warn("UIRefreshTokenProvider AcquireRefreshToken will not emit login prompt due to unavailibility reasons.");;
                return Optional.empty<RefreshWithAuthCodeResponse>();
            }

            // TryEnter with no timeout never waits: a caller arriving while another prompt holds
            // the lock skips straight to the empty de-dup result below.
            if (Monitor.TryEnter(acquireAuthTokenExclusiveLock))
            {
                try
                {
                    LOG.Info("WorkDocs.Auth - LoginV2 - Prompting for refresh token / access token...");
                    authWindow = CreateAuthWindow();
                    // Result blocks this thread until the window's task completes, surfacing
                    // faults and cancellation as an AggregateException.
                    return authWindow.Prompt(timeSpentOnUI, (window, handler) => loginViewFactory(orgInfo, canChangeSiteId, handler)).Result;
                }
                catch (AggregateException e)
                {
                    AggregateException flattenedAsyncException = e.Flatten();
                    // A TaskCanceledException anywhere among the flattened exceptions becomes a
                    // LoginCanceledException carrying the original first inner exception. Any
                    // other exceptions make Handle throw an AggregateException of just those.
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
                    // The lock is always released, so a cancelled or failed prompt does not block
                    // later ones.
                    Monitor.Exit(acquireAuthTokenExclusiveLock);
                }
            }

            LOG.Info("WorkDocs.Auth - De-duping since there is an Auth Windows still open...");
            return Optional.empty<RefreshWithAuthCodeResponse>();
        }

        private IAuthWindow<Optional<RefreshWithAuthCodeResponse>> CreateAuthWindow()
        {
            // Taking the same lock as Dismiss means a dismissal cannot run while a window is being
            // constructed.
            lock (authWindowSemaphore)
            {
                return authWindowFactory();
            }
        }

        public void Dismiss()
        {
            lock (authWindowSemaphore)
            {
                if (authWindow != null)
                {
                    LOG.Info("WorkDocs.Auth - Attempt to dismiss auth windows...");
                    authWindow.CancelPrompt();
                }
            }
        }

        private static Func<OrganizationInfo, Func<bool>, Action<Optional<RefreshWithAuthCodeResponse>>, object> CreateLoginViewFactory(IMetricsReporter metricsReporter)
        {
            // The runtime check runs each time a view is built rather than once, so a WebView2
            // runtime installed between prompts is picked up by the next login.
            return (orgInfo, changeSiteId, authCodeHandler) =>
            {
                // Check if user has installed WebView2 runtime
                string WebView2BrowserVersionInfo = GetAvailableWebView2VersionString();
                // The empty string is the value returned below when the runtime is missing, and it
                // selects the federated view; any other string selects LoginWebView2.
                if (WebView2BrowserVersionInfo == string.Empty)
                {
                    return new LoginV2FederateView(orgInfo, changeSiteId, authCodeHandler, metricsReporter);
                }

                return new LoginWebView2(orgInfo, changeSiteId, authCodeHandler, metricsReporter);
            };
        }

        private static string GetAvailableWebView2VersionString()
        {
            // Only a missing runtime is mapped to empty; any other exception from the version
            // query propagates to whatever builds the login view.
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                LOG.Info($"WebView2 version = {version}");
                return version;
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                LOG.Info($"WebView2 version not found error = {ex.Message}");
                return string.Empty;
            }
        }
    }
}
