/*
 * Lets the user enter a site identifier and resolves it through the discovery client. The
 * resulting organization info goes to a callback supplied by the creator. A separate button hands
 * control back through another callback, so the host can swap in the registration-code view
 * instead.
 */
using RenvaLia.Discovery;
using log4net;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlbeRix.StorageProvider.WorkDocs.Auth.View
{
    /// <summary>
    /// Interaction logic for OrganizationView.xaml
    /// </summary>
    public partial class OrganizationView : UserControl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OrganizationView));

        private readonly Action ShowWorkSpaceView;
        private readonly IDiscoveryClient discoveryClient;
        private readonly Action<OrganizationInfo> orgInfoHandler;

        public OrganizationView(IDiscoveryClient discoveryClient, Action showWorkSpaceView, Action<OrganizationInfo> orgInfoHandler)
        {
            this.discoveryClient = discoveryClient;
            this.ShowWorkSpaceView = showWorkSpaceView;
            this.orgInfoHandler = orgInfoHandler;

            InitializeComponent();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focus goes to the site box as soon as the control loads, so the user can type
            // without clicking first.
            Keyboard.Focus(SiteURLTextBox);
        }

        private void ShowWorkSpace_Click(object sender, RoutedEventArgs e)
        {
            ShowWorkSpaceView.Invoke();
        }

        private void ShowLogin_Click(object sender, RoutedEventArgs e)
        {
            handleSiteId(SiteURLTextBox.Text, userInput: true);
        }

        private void handleSiteId(string siteId, bool userInput)
        {
            try
            {
                // The text is lowercased before lookup, so entries that differ only in case
                // resolve alike. The callback also runs inside the try, so an exception it throws
                // is logged and reported as an invalid site URL too.
                OrganizationInfo orgInfo = discoveryClient.GetOrganizationInfo(siteId.ToLower());
                orgInfoHandler.Invoke(orgInfo);
            }
            catch (Exception e)
            {
                LOG.Warn("Invalid WorkDocs site URL", e);
                // Failures are always logged, but the message box appears only for typed input;
                // the one caller here passes true.
                if (userInput)
                {
                    MessageBox.Show(IxbeRex.Assets.StringResources.Login_Site_InvalidIdError);
                }
            }
        }
    }
}
