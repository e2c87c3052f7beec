/*
 * Hosts a Windows Forms browser control in a WPF user control, loads an organization's login page,
 * and turns the tokens that page leaves in browser local storage into a
 * RefreshWithAuthCodeResponse for the caller. The constructor makes the view the browser's OLE
 * client site, hooks Navigating and then navigates. A navigation to the organization's expected
 * redirect URL is cancelled, an injected script reads three localStorage keys, storage is cleared,
 * and the parsed result goes to authCodeHandler. The change-site button sends that handler an
 * empty Optional instead. Through IServiceProvider the browser gets this object as its security
 * manager, which allows two script-related actions.
 */
using RenvaLia.Discovery;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using AlbeRix.NativeInterfaces;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace AlbeRix.StorageProvider.WorkDocs.Auth.View
{
    /// <summary>
    /// Interaction logic for LoginV2FederateView.xaml
    /// </summary>
    public partial class LoginV2FederateView : System.Windows.Controls.UserControl, IDisposable, IInternetSecurityManager, IOleClientSite, NativeInterfaces.IServiceProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LoginV2FederateView));

        /// <summary>
        /// Used as the initial out value in QueryService, so a caller that gets E_NOINTERFACE also
        /// gets a zero pointer.
        /// </summary>
        private static readonly IntPtr m_NullPointer = IntPtr.Zero;

        /// <summary>
        /// Receives a filled Optional after tokens are read successfully, or an empty one when the
        /// user clicks change site, so it must check presence to tell the two apart.
        /// </summary>
        private readonly Action<Optional<RefreshWithAuthCodeResponse>> authCodeHandler;

        private readonly IMetricsReporter metricsReporter;

        public LoginV2FederateView(OrganizationInfo organizationInfo, Func<bool> canChangeSiteId,
            Action<Optional<RefreshWithAuthCodeResponse>> authCodeHandler, IMetricsReporter metricsReporter)
        {
            // Order matters: loginPane exists only after InitializeComponent, the client site is
            // set before any page loads, and the Navigating handler is attached before the first
            // Navigate so the redirect cannot be missed.
            this.authCodeHandler = authCodeHandler;
            this.metricsReporter = metricsReporter;
            InitializeComponent();
            ConfigureLoginBrowserInternetExplorerSettings();
            InitializeWinForm(organizationInfo, canChangeSiteId);
            NavigateToLoginForm(organizationInfo);
        }

        private void NavigateToLoginForm(OrganizationInfo organizationInfo)
        {
            LOG.Info($"Navigating to login page with IE version: {loginPane.Version.ToString()}");
            var navigateUrl = OrganizationMetadataProvider.GetLoginV2Url(organizationInfo.OrganizationName);
            var headerStr = "Accept: text/html";
            // The empty target frame and null post data make this a plain GET in the control
            // itself, sent with the given Accept header.
            loginPane.Navigate(navigateUrl, "", null, headerStr);
            LOG.Info("Navigated to LoginV2 page");
        }

        private void InitializeWinForm(OrganizationInfo organizationInfo, Func<bool> canChangeSiteId)
        {
            loginBanner.Text = string.Format(StringResources.Login_CurrentOrg, organizationInfo.OrganizationName);
            //'changeSite' supports browsing other organization
            if (!canChangeSiteId())
            {
                changeSite.Visibility = Visibility.Hidden;
            }

            // Runs before each navigation. When HandleLoginV2 returns true the navigation is
            // cancelled, so the browser stays on the current page whose Document and localStorage
            // are then read.
            loginPane.Navigating += (sender, args) =>
            {
                if (HandleLoginV2(args.Url, organizationInfo.OrganizationName))
                {
                    args.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Configures the login browser's version of internet explorer to use.
        /// </summary>
        private void ConfigureLoginBrowserInternetExplorerSettings()
        {
            loginPane.AllowWebBrowserDrop = false;
            loginPane.ScriptErrorsSuppressed = false;
            loginPane.IsWebBrowserContextMenuEnabled = false;
            loginPane.WebBrowserShortcutsEnabled = false;

            ((IOleObject)loginPane.ActiveXInstance).SetClientSite(this);
        }

        /// <summary>
        ///     Handles the redirect from login v2
        /// </summary>
        /// <param name="redirectUri"></param>
        /// <param name="organizationName"></param>
        /// <returns></returns>
        private bool HandleLoginV2(Uri redirectUri, string organizationName)
        {
            LOG.Info($"Redirecting to '{redirectUri}'");
            // Only an exact, case-sensitive string match of the whole URL counts. Any other URL,
            // including one with extra query parameters, loads normally.
            if (redirectUri.ToString().Equals(LoginV2FedConst.GetExpectedUrl(organizationName)))
            {
                ExtractValuesFromLocalStorageThenCallHandler(loginPane.Document, organizationName);
                // Navigation is cancelled once the URL matches, even if reading the tokens failed
                // and an error box was shown.
                return true;
            }

            return false;
        }

        private void ExtractValuesFromLocalStorageThenCallHandler(HtmlDocument document, string organizationName)
        {
            var report = metricsReporter.CreateReport("HandleLoginV2");
            // Only the single organization name tested here keeps its own metric suffix, spelled
            // as passed, since the comparison ignores case. Any other name, for example "acme",
            // yields "HandleLoginV2-Other".
            var orgMetricsKey = string.Equals(organizationName, "amazon", StringComparison.OrdinalIgnoreCase)
                ? organizationName : "Other";

            //Note: Any combination of the following keywords will cause an error in CloudWatch Insights
            //Metric name should not contain any of the following keywords: ["by", "filter"]
            var metricName = $"HandleLoginV2-{orgMetricsKey}";
            try
            {
                if (document != null)
                {
                    var head = loginPane.Document.GetElementsByTagName("head");
                    if (head != null && head.Count > 0)
                    {
                        var scriptEl = document.CreateElement("script");
                        var script =
                            //Invoke a function to read localStorageKeys that were separated by a DELIMITER
                            //Refresh Token | Access Token | Access Token Expiry
                            $"function getTokens() {{ return window.localStorage.getItem('{LoginV2FedConst.GetRefreshTokenKey(organizationName)}')" +
                            $"+';'+window.localStorage.getItem('{LoginV2FedConst.GetAccessTokenKey(organizationName)}')" +
                            $"+';'+window.localStorage.getItem('{LoginV2FedConst.GetTokenExpiryKey(organizationName)}');" +
                            $"}}";
                        scriptEl.SetAttribute("text", script);
                        // The script has to be in the page's head before InvokeScript can call
                        // getTokens by name.
                        head[0].AppendChild(scriptEl);

                        var js = document.InvokeScript("getTokens");
                        // A null result from InvokeScript makes ToString throw, and the catch
                        // below reports the failure.
                        var loginWithRtResponse = js.ToString();
                        // JavaScript turns a missing key into the text "null", so all three keys
                        // absent gives exactly "null;null;null". Only some keys missing, for
                        // example "rt;null;null", passes this check and then fails at the expiry
                        // parse, because "null" is not a date.
                        if (!loginWithRtResponse.Equals("null;null;null"))
                        {
                            var responses = loginWithRtResponse.Split(';');
                            //Clear all local storage copies of Refresh and Access Tokens for improved security
                            ClearDomWindowLocalStorage(document, head);

                            var loginResponse = new RefreshWithAuthCodeResponse();
                            if (DateTime.TryParse(responses[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime tokenExpiry))
                            {
                                loginResponse.ExpirationDateTime = tokenExpiry;
                            }
                            else
                            {
                                var logMsg = $"handleLoginV2 - failed to parse access token expiry date time: {responses[2]}.";
                                LOG.Error(logMsg);
                                throw new ArgumentException(logMsg);
                            }
                            loginResponse.RefreshToken = responses[0];
                            loginResponse.AccessToken = responses[1];
                            //Extract user ID from JWT (Access Token)
                            var userId = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(loginResponse.AccessToken))).SelectToken("userid").ToString();
                            loginResponse.User = new User(userId);

                            if (!string.IsNullOrEmpty(loginResponse.RefreshToken)
                                && !string.IsNullOrEmpty(loginResponse.AccessToken)
                                && !string.IsNullOrEmpty(loginResponse.User.Id))
                            {

                                authCodeHandler(Optional.of(loginResponse));
                                report.AddCount(metricName, 1d);
                                return;
                            }
                        }
                    }
                }
                // Reached when there is no document or head, when all three keys are missing, or
                // when any of the three values is empty. Each of these is turned into the same
                // failure path.
                var exceptionStr = "handleLoginV2 - failed to retrieve access token";
                LOG.Error(exceptionStr);
                throw new ArgumentException(exceptionStr);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(StringResources.Login_User_Error);
                LOG.Error($"handleLoginV2 - {StringResources.Login_User_Error}", e);
                //Count 0 Failures
                report.AddCount(metricName, 0);
                report.AddFailure($"{metricName}.Failure", e);
            }
        }

        /// <summary>
        /// Clears the localStorage cache inside a document
        /// </summary>
        /// <param name="document"></param>
        /// <param name="head"></param>
        private void ClearDomWindowLocalStorage(HtmlDocument document, HtmlElementCollection head)
        {
            var scriptRemRt = document.CreateElement("script");
            scriptRemRt.SetAttribute("text",
                 $"function clearStorage() {{ window.localStorage.clear(); }}");
            head[0].AppendChild(scriptRemRt);

            document.InvokeScript("clearStorage");
        }

        private void ChangeSite_Click(object sender, RoutedEventArgs e)
        {
            authCodeHandler(Optional.empty<RefreshWithAuthCodeResponse>());
        }

        public void Dispose()
        {
            // Stops any pending navigation before the control is released.
            loginPane.Stop();
            loginPane.Dispose();
        }

        int NativeInterfaces.IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            int hr = NativeConstants.E_NOINTERFACE;
            ppvObject = m_NullPointer;

            // Only the security manager service is provided, as this object's COM interface. Any
            // other request gets E_NOINTERFACE and a zero pointer.
            if (guidService == Iid_Clsids.IID_IInternetSecurityManager)
            {
                ppvObject = Marshal.GetComInterfaceForObject(
                    this,
                    typeof(IInternetSecurityManager));
                hr = NativeConstants.S_OK;
            }
            return hr;
        }

        public void SaveObject()
        {
        }

        public void GetMoniker(uint dwAssign, uint dwWhichMoniker, out object ppmk)
        {
            ppmk = null;
        }

        public void ShowObject()
        {
        }

        public void OnShowWindow(bool fShow)
        {
        }

        public void RequestNewObjectLayout()
        {
        }

        public void GetContainer(out object ppContainer)
        {
            // Returns the view itself as the container, while the other client-site members above
            // do nothing or return null.
            ppContainer = this;
        }

        int IInternetSecurityManager.ProcessUrlAction(string pwszUrl, uint dwAction, IntPtr pPolicy, uint cbPolicy, IntPtr pContext, uint cbContext, uint dwFlags, uint dwReserved)
        {
            // The policy buffer must hold at least an int before anything is written to it. A
            // smaller buffer always falls through to the default action.
            bool isSizeOfPolicySufficient = cbPolicy >= (uint)Marshal.SizeOf(typeof(int));

            if (isSizeOfPolicySufficient)
            {
                Marshal.ReadInt32(pPolicy);
            }

            URLACTION action = (URLACTION)dwAction;

            // Only these two actions are answered here, with URLPOLICY.ALLOW. Every other action
            // returns INET_E_DEFAULT_ACTION so the browser applies its normal zone policy.
            if (isSizeOfPolicySufficient
                && (action == URLACTION.SCRIPT_MIN ||
                action == URLACTION.URLACTION_BEHAVIOR_RUN))
            {
                Marshal.WriteInt32(pPolicy, (int)URLPOLICY.ALLOW);
                return NativeConstants.S_OK;
            }

            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        //Not Implemented but needed for interface

        int IInternetSecurityManager.SetSecuritySite(IntPtr pSite)
        {
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        int IInternetSecurityManager.GetSecuritySite(out IntPtr pSite)
        {
            pSite = IntPtr.Zero;
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        int IInternetSecurityManager.MapUrlToZone(string pwszUrl, out uint pdwZone, uint dwFlags)
        {
            // The zero is only a placeholder for the out parameter. The return code tells the
            // browser to use its default zone mapping.
            pdwZone = 0;
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        int IInternetSecurityManager.GetSecurityId(string pwszUrl, IntPtr pbSecurityId, ref uint pcbSecurityId, ref uint dwReserved)
        {
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        int IInternetSecurityManager.QueryCustomPolicy(string pwszUrl, ref Guid guidKey, out IntPtr ppPolicy, out uint pcbPolicy, IntPtr pContext, uint cbContext, uint dwReserved)
        {
            ppPolicy = IntPtr.Zero;
            pcbPolicy = 0;
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        int IInternetSecurityManager.SetZoneMapping(uint dwZone, string lpszPattern, uint dwFlags)
        {
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }

        int IInternetSecurityManager.GetZoneMappings(uint dwZone, out IEnumString ppenumString, uint dwFlags)
        {
            ppenumString = null;
            return NativeConstants.INET_E_DEFAULT_ACTION;
        }
    }
}
