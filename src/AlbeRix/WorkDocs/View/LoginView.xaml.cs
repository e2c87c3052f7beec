using System;
using System.Web;
using System.Windows;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using RenvaLia.Discovery;

namespace AlbeRix.WorkDocs.View
{
    /// <summary>
    /// Signs the user in to the site's sign-in page and hands on the authorization code with which the site redirects
    /// back to the drive's redirect URL.
    /// </summary>
    public partial class LoginView : System.Windows.Controls.UserControl, IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LoginView));
        private const string SIGN_IN_URL_FORMAT = "https://{0}.awsapps.com/auth/?client_id={1}&redirect_uri={2}";

        private readonly Action<Optional<string>> authCodeHandler;
        private readonly IMetricsReporter metricsReporter;

        public LoginView(OrganizationInfo organizationInfo, Func<bool> canChangeSiteId, Action<Optional<string>> authCodeHandler,
            IMetricsReporter metricsReporter)
        {
            this.authCodeHandler = authCodeHandler;
            this.metricsReporter = metricsReporter;
            InitializeComponent();

            loginBanner.Text = string.Format(StringResources.Login_CurrentOrg, organizationInfo.OrganizationName);
            if (!canChangeSiteId())
            {
                changeSite.Visibility = Visibility.Hidden;
            }

            loginPane.Navigating += (sender, args) =>
            {
                if (args.Url.ToString().StartsWith(organizationInfo.RedirectUrl, StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    HandleRedirect(args.Url);
                }
            };
            loginPane.Navigate(string.Format(SIGN_IN_URL_FORMAT, organizationInfo.OrganizationName, organizationInfo.ClientId,
                Uri.EscapeDataString(organizationInfo.RedirectUrl)));
        }

        private void HandleRedirect(Uri redirectUri)
        {
            string code = HttpUtility.ParseQueryString(redirectUri.Query)["code"];
            metricsReporter.RecordCount("HandleLogin", "authCode", string.IsNullOrEmpty(code) ? 0 : 1);
            if (string.IsNullOrEmpty(code))
            {
                LOG.Error("The sign-in page redirected without an authorization code");
                MessageBox.Show(StringResources.Login_User_Error);
                return;
            }
            authCodeHandler(Optional.Of(code));
        }

        private void ChangeSite_Click(object sender, RoutedEventArgs e)
        {
            authCodeHandler(Optional.Empty<string>());
        }

        public void Dispose()
        {
            loginPane.Stop();
            loginPane.Dispose();
        }
    }
}
