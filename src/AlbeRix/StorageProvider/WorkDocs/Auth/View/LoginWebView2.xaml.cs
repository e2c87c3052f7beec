/*
 * Hosts a WebView2 control that runs an organization's federated sign-in page and captures the
 * tokens it stores in localStorage. The constructor starts an async setup that creates a browser
 * environment under the application data path, waits for the core to be ready, attaches the
 * NavigationStarting handler and only then sets Source. A navigation to the expected redirect URL
 * is cancelled, and an async task runs a script that reads three localStorage values, clears
 * storage, builds a response and passes it to the caller's callback. Any failure shows a message
 * box and records failure metrics instead of calling the callback.
 */
using RenvaLia.Discovery;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using IxbeRex;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace AlbeRix.StorageProvider.WorkDocs.Auth.View
{
    /// <summary>
    /// Interaction logic for LoginWebView2.xaml
    /// </summary>
    public partial class LoginWebView2 : System.Windows.Controls.UserControl, IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LoginWebView2));

        /// <summary>
        /// Called with a filled response after a successful sign-in; the failure path shows a
        /// message box instead of calling it.
        /// </summary>
        private readonly Action<Optional<RefreshWithAuthCodeResponse>> authCodeHandler;

        private readonly IMetricsReporter metricsReporter;

        public LoginWebView2(OrganizationInfo organizationInfo, Func<bool> canChangeSiteId,
            Action<Optional<RefreshWithAuthCodeResponse>> authCodeHandler, IMetricsReporter metricsReporter)
        {
            this.authCodeHandler = authCodeHandler;
            this.metricsReporter = metricsReporter;
            InitializeComponent();

            // InitializeBrowser is async void, so the constructor returns before the browser is
            // ready, and exceptions after its first await do not reach the caller.
            InitializeBrowser(organizationInfo);
        }

        private async void InitializeBrowser(OrganizationInfo organizationInfo)
        {
            // A null browser folder selects the installed runtime; the second argument is the user
            // data folder, so the profile, including localStorage, lives under the app data path.
            var workDriveEnv = await CoreWebView2Environment.CreateAsync(null, Constants.APP_DATA_PATH);
            // CoreWebView2 stays null until this completes, and the script calls later depend on
            // it.
            await loginPane.EnsureCoreWebView2Async(workDriveEnv);

            var expectedUri = LoginV2FedConst.GetExpectedUrl(organizationInfo.OrganizationName);
            // The handler is attached before Source is set, so the very first navigation is
            // observed too.
            loginPane.NavigationStarting += (sender, args) =>
            {
                if (HandleLoginV2(args.Uri, expectedUri, organizationInfo.OrganizationName))
                {
                    // Cancelling stops the redirect target from loading, so the page that holds
                    // the tokens stays loaded while the script runs.
                    args.Cancel = true;
                }
            };

            var navigateUrl = OrganizationMetadataProvider.GetLoginV2Url(organizationInfo.OrganizationName);
            loginPane.Source = new Uri(navigateUrl);
            LOG.Info("Navigated to LoginV2 page");

        }

        /// <summary>
        ///     Handles the redirect from login v2
        /// </summary>
        /// <param name="redirectUri"></param>
        /// <param name="organizationName"></param>
        /// <returns></returns>
        private bool HandleLoginV2(string redirectUri, string expectedUri, string organizationName)
        {
            LOG.Info($"Redirecting to '{redirectUri}'");
            // Ordinal, case-sensitive comparison of the full URI string; any difference lets
            // navigation continue.
            if (redirectUri.Equals(expectedUri))
            {
                // The returned Task is not awaited: this returns true at once so the navigation is
                // cancelled, while extraction resumes after its awaits.
                ExtractValuesFromLocalStorageThenCallHandlerAsync(organizationName);
                return true;
            }

            return false;
        }

        private async Task ExtractValuesFromLocalStorageThenCallHandlerAsync(string organizationName)
        {
            var report = metricsReporter.CreateReport("HandleLoginV2WebView2");
            // Only one exact organization name, compared case-insensitively, keeps its own key;
            // others map to "Other", e.g. "acme" gives "HandleLoginV2-Other".
            var orgMetricsKey = string.Equals(organizationName, "amazon", StringComparison.OrdinalIgnoreCase)
                ? organizationName : "Other";

            //Note: Any combination of the following keywords will cause an error in CloudWatch Insights
            //Metric name should not contain any of the following keywords: ["by", "filter"]
            var metricName = $"HandleLoginV2-{orgMetricsKey}";
            // Every path except the successful return throws, so the catch below is the single
            // failure path.
            try
            {
                //Invoke a function to read localStorageKeys that were separated by a DELIMITER
                //Refresh Token | Access Token | Access Token Expiry
                var script = $"localStorage.getItem('{LoginV2FedConst.GetRefreshTokenKey(organizationName)}')" +
                    $"+';'+localStorage.getItem('{LoginV2FedConst.GetAccessTokenKey(organizationName)}')" +
                    $"+';'+localStorage.getItem('{LoginV2FedConst.GetTokenExpiryKey(organizationName)}')";

                // ExecuteScriptAsync returns the expression's value JSON-encoded, and a missing
                // key contributes the text "null" to the concatenation.
                string loginWithRtResponse = await loginPane.CoreWebView2.ExecuteScriptAsync(script);

                if (!String.IsNullOrWhiteSpace(loginWithRtResponse)
                    && loginWithRtResponse != "null;null;null")
                {
                    //Web View 2 automatically adds double quotes to the response
                    var tokens = loginWithRtResponse.Trim('"').Split(';');
                    //Clear all local storage copies of Refresh and Access Tokens for improved security
                    await loginPane.CoreWebView2.ExecuteScriptAsync($"localStorage.clear()");
                    //RefreshResponse[0] - Refresh Token, [1] - Access Token, [2] - Access Token expiration
                    var loginResponse = new RefreshWithAuthCodeResponse();
                    // RoundtripKind keeps the kind given in the text, e.g. a trailing "Z" yields a
                    // UTC DateTime; an unparsable value such as "null" throws.
                    if (DateTime.TryParse(tokens[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime tokenExpiry))
                    {
                        loginResponse.ExpirationDateTime = tokenExpiry;
                    }
                    else
                    {
                        var logMsg = $"handleLoginV2 - failed to parse access token expiry date time: {tokens[2]}.";
                        LOG.Error(logMsg);
                        throw new ArgumentException(logMsg);
                    }
                    // Index 0 is the refresh token and 1 the access token.
                    loginResponse.RefreshToken = tokens[0];
                    loginResponse.AccessToken = tokens[1];
                    //Extract user ID from JWT (Access Token)
                    var userId = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(loginResponse.AccessToken))).SelectToken("userid").ToString();
                    // The user id comes from Base64-decoding the whole access token and reading
                    // its "userid" JSON property; bad input or a missing property throws into the
                    // catch.
                    loginResponse.User = new User(userId);

                    // Any empty value falls through to the generic exception below.
                    if (!string.IsNullOrEmpty(loginResponse.RefreshToken)
                            && !string.IsNullOrEmpty(loginResponse.AccessToken)
                            && !string.IsNullOrEmpty(loginResponse.User.Id))
                    {
                        authCodeHandler(Optional.of(loginResponse));
                        report.AddCount(metricName, 1);
                        return;
                    }
                }
                // Reached when the script result was blank or all-null, or when one of the values
                // was empty.
                var exceptionStr = "handleLoginV2 - failed to retrieve access token";
                LOG.Error(exceptionStr);
                throw new ArgumentException(exceptionStr);
            }
            catch (Exception e)
            {
                // The message box blocks until dismissed; logging and metrics follow.
                System.Windows.MessageBox.Show(StringResources.Login_User_Error);
                LOG.Error($"handleLoginV2 - {StringResources.Login_User_Error}", e);
                //Count 0 Failures
                report.AddCount(metricName, 0);
                report.AddFailure($"{metricName}.Failure", e);
            }

        }

        public void Dispose()
        {
            // Stop halts any pending navigation before the control is disposed.
            loginPane.Stop();
            loginPane.Dispose();
        }
    }
}
