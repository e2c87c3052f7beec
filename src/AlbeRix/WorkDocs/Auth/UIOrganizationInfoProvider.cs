/*
 * Prompts for the user's organization in a window whose content flips between the site-identifier
 * view and the registration-code view. The returned task comes from the window's Prompt and
 * completes through the handler that Prompt supplies. That handler is threaded into every view
 * built, so whichever view resolves an organization finishes the task. S3 credential lookup is not
 * supported.
 */
using RenvaLia.Discovery;
using RenvaLia.S3.Auth;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Util;
using AlbeRix.StorageProvider.WorkDocs.Auth.View;
using AlbeRix.Util;
using AlbeRix.WorkDocs.Auth.Util;
using AlbeRix.WorkDocs.View;
using IxbeRex.Metrics;
using log4net;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace AlbeRix.WorkDocs.Auth
{
    internal class UIOrganizationInfoProvider : IOrganizationInfoProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(UIOrganizationInfoProvider));

        private readonly Func<IAuthWindow<OrganizationInfo>> windowFactory;
        private readonly IDiscoveryClient discoveryClient;
        private readonly Stopwatch timeSpentOnUI;
        /// <summary>
        /// Both view factories take the discovery client, a switch-view action and the organization
        /// handler, and return the view as a plain object for use as window content.
        /// </summary>
        private readonly Func<IDiscoveryClient, Action, Action<OrganizationInfo>, object> workSpaceViewFactory;
        private readonly Func<IDiscoveryClient, Action, Action<OrganizationInfo>, object> orgViewFactory;

        public UIOrganizationInfoProvider(IDiscoveryClient discoveryClient, ITaskExecutor executor, Stopwatch timeSpentOnUI, IAvailabilityTracker tracker, Func<bool> okToAutoCloseLoginWindow, IMetricsReporter metricsReporter)
          : this(
              discoveryClient: discoveryClient,
              timeSpentOnUI: timeSpentOnUI,
              windowFactory: () => new AuthWindow<OrganizationInfo>(executor, tracker, okToAutoCloseLoginWindow, metricsReporter),
              workSpaceViewFactory: (discoverClient, showOrg, orgInfoHandler) => new WorkSpaceView(discoverClient, showOrg, orgInfoHandler),
              orgViewFactory: (discoverClient, showOrg, orgInfoHandler) => new OrganizationView(discoverClient, showOrg, orgInfoHandler))
        {
        }

        internal UIOrganizationInfoProvider(IDiscoveryClient discoveryClient, Stopwatch timeSpentOnUI, Func<IAuthWindow<OrganizationInfo>> windowFactory, Func<IDiscoveryClient, Action, Action<OrganizationInfo>, object> workSpaceViewFactory, Func<IDiscoveryClient, Action, Action<OrganizationInfo>, object> orgViewFactory)
        {
            this.discoveryClient = discoveryClient;
            this.windowFactory = windowFactory;
            this.timeSpentOnUI = timeSpentOnUI;
            this.workSpaceViewFactory = workSpaceViewFactory;
            this.orgViewFactory = orgViewFactory;
        }

        public Task<OrganizationInfo> GetOrganizationInfoAsync()
        {
            LOG.Info("WorkDocs.Auth - Prompting for organization...");
            // A fresh window is built on each call, and the site-identifier view is always the
            // first content shown.
            return windowFactory().Prompt(
                timeSpentOnUI,
                (window, handler) => createOrganizationView(window, discoveryClient, handler));
        }

        /// <summary>
        /// The two create methods refer to each other only inside lambdas, so nothing recurses
        /// until the user clicks a switch button. Each switch builds a new view and replaces
        /// window.Content, discarding the old view's state.
        /// </summary>
        private object createWorkSpaceView(System.Windows.Window window, IDiscoveryClient discoveryClient, Action<OrganizationInfo> orgInfoHandler)
        {
            return workSpaceViewFactory(discoveryClient, () => window.Content = createOrganizationView(window, discoveryClient, orgInfoHandler), orgInfoHandler);
        }

        private object createOrganizationView(System.Windows.Window window, IDiscoveryClient discoveryClient, Action<OrganizationInfo> orgInfoHandler)
        {
            return orgViewFactory(discoveryClient, () => window.Content = createWorkSpaceView(window, discoveryClient, orgInfoHandler), orgInfoHandler);
        }

        public Task<S3CredentialInfo> GetS3InfoAsync()
        {
            // Throws synchronously rather than returning a faulted task, so a caller that awaits
            // it sees the exception at the call itself.
            throw new NotSupportedException();
        }
    }
}
