/*
 * Resolves a registration code in two steps: first to registration info, then, through that info's
 * organization name, to organization info, which is handed to the login callback. Another button
 * returns the host to the site-identifier view.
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
    /// Interaction logic for WorkSpaceView.xaml
    /// </summary>
    public partial class WorkSpaceView : UserControl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OrganizationView));

        private readonly Action ShowOrganizationView;
        private readonly Action<OrganizationInfo> ShowLoginView;
        private readonly IDiscoveryClient discoveryClient;

        public WorkSpaceView(IDiscoveryClient discoveryClient, Action showOrganizationView, Action<OrganizationInfo> showLoginView)
        {
            this.discoveryClient = discoveryClient;
            this.ShowOrganizationView = showOrganizationView;
            this.ShowLoginView = showLoginView;
            InitializeComponent();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focus lands on the code box when the control loads, so the user can type without
            // clicking first.
            Keyboard.Focus(RegistrationCodeTextBox);
        }

        private void ShowOrganization_Click(object sender, RoutedEventArgs e)
        {
            ShowOrganizationView.Invoke();
        }

        private void ShowLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The code is passed as typed, without the lowercasing the site view applies. A
                // failure in either lookup or in the login callback lands in the same catch and
                // shows one generic invalid-code message.
                RegistrationInfo regInfo = discoveryClient.GetRegistrationInfo(RegistrationCodeTextBox.Text);
                OrganizationInfo orgInfo = discoveryClient.GetOrganizationInfo(regInfo.OrganizationName);
                ShowLoginView.Invoke(orgInfo);
            }
            catch (Exception exception)
            {
                LOG.Warn("Invalid WorkSpaces Registration Code", exception);
                System.Windows.MessageBox.Show(IxbeRex.Assets.StringResources.Login_Registration_InvalidCode);
            }
        }
    }
}
