/*
 * Runs a single landing window that shows drive status, sends menu actions to the client over IPC,
 * and starts the search and offline-selection flows. The static Initialize must run before the
 * first ShowWindow, because the constructor reads the IPC service, availability tracker and
 * feature manager from static fields. ShowWindow keeps one cached instance, and closing or
 * deactivating the window only hides it. After the embedded HTML page loads, its style sheet, logo
 * and offline text are filled in from resources. The window is pinned to the bottom-right of the
 * work area and moved back there whenever it is activated or the display settings change.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using AlbeRix.IPC;
using AlbeRix.IPC.Server;
using AlbeRix.Search;

using RenvaLia.Sync;
using RenvaLia.Util;
using RenvaLia.FeatureManager;
using RenvaLia.SelectiveSync;
using AlbeRix.View.OfflineSelection;
using RenvaLia.StatusMonitor;

using IxbeRex;
using IxbeRex.Metrics;
using RenvaLia.FeatureManager.FeatureFetcher;
using IxbeRex.Assets;
using IxbeRex.LandingPageBrowser;
using IxbeRex.Util;
using log4net;
using Microsoft.Win32;

namespace AlbeRix.View.LandingPage
{
    public partial class LandingPageView : Window
    {
        // disable unused property warning caused by nested class as described below
        // https://stackoverflow.com/questions/34187867/xaml-and-the-property-is-assigned-to-but-its-value-is-never-used-warning
        #pragma warning disable 0169, 0649
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LandingPageView));

        /// <summary>
        /// Component name for the count recorded each time ShowWindow builds a new window.
        /// </summary>
        private const string LANDING_WINDOW_METRIC = "LandingPageView";

        /// <summary>
        /// These dependencies are static, so the static accessors and every instance share them;
        /// they stay null until Initialize assigns them.
        /// </summary>
        private static IAvailabilityTracker availabilityTracker = null;
        private static DriveStatusMonitor driveStatusMonitor = null;
        private static LandingPageView instance = null;
        private static WDWinClientIPCService ipcService = null;
        private static IJournal journal = null;
        private static IMetricsReporter metricsReporter = null;
        private static ISearchController searchController = null;
        private static ISelectiveSyncManager selectiveSyncManager = null;

        /// <summary>
        /// Holds the text the search box showed before it gained focus; the lost-focus handler puts
        /// it back.
        /// </summary>
        private static string searchTextBoxPlaceholder = "";
        /// <summary>
        /// Open Backup is shown only when this flag and the BackupAndSync feature are both on.
        /// </summary>
        private static bool enableBackup = false;
        private static IFeatureManager featureManager = null;

        public LandingPageView(ISearchController searchController)
        {
            // Stored in the static field, so each new instance replaces the controller that the
            // key handler uses.
            LandingPageView.searchController = searchController;

            // Must come before the calls below, because the generated fields landingPageViewModel
            // and LandingPageWebBrowser only exist after it.
            InitializeComponent();
            InitializeWebViewer();

            // Initial statuses are read from the IPC service here; if Initialize has not run,
            // ipcService is null and construction throws.
            landingPageViewModel.DriveOfflineModeStatus = ipcService.GetOfflineModeStatus();
            landingPageViewModel.DriveSyncFavoritesStatus = ipcService.GetSyncFavoritesStatus();
            // Turns the tracker's list of unavailable reasons into the single state the view model
            // binds to.
            landingPageViewModel.DriveAvailabilityStatus = LandingPageViewModel.GetDriveAvailabilityState(availabilityTracker.GetUnavailableReasons());
            landingPageViewModel.IsOpenBackupVisible = enableBackup && featureManager.IsFeatureEnabled(FeatureName.BackupAndSync);
        }

        public static IAvailabilityTracker AvailabilityTracker
        {
            get { return availabilityTracker; }
        }

        public static DriveStatusMonitor DriveStatusMonitor
        {
            get { return driveStatusMonitor; }
        }

        public static WDWinClientIPCService IPCService
        {
            get { return ipcService; }
        }

        public static bool EnableBackup
        {
            get { return enableBackup; }
        }

        public static IFeatureManager FeatureManager
        {
            get { return featureManager; }
        }

        public static IMetricsReporter MetricsReporter
        {
            get { return metricsReporter; }
        }

        public static ISearchController SearchController
        {
            get { return searchController; }
        }

        public static ISelectiveSyncManager SelectiveSyncManager
        {
            get { return selectiveSyncManager; }
        }

        /// <summary>
        /// Replaces every static dependency except searchController, which comes from the
        /// constructor; status values already copied into a view model are not refreshed.
        /// </summary>
        public static void Initialize(DriveStatusMonitor driveStatusMonitor, 
                                      IAvailabilityTracker availabilityTracker, 
                                      WDWinClientIPCService winClientIPCService, 
                                      IJournal journal,
                                      bool enableBackup,
                                      IFeatureManager featureManager,
                                      ISelectiveSyncManager selectiveSyncManager,
                                      IMetricsReporter metricsReporter)
        {
            LandingPageView.driveStatusMonitor = driveStatusMonitor;
            LandingPageView.availabilityTracker = availabilityTracker;
            LandingPageView.featureManager = featureManager;
            LandingPageView.ipcService = winClientIPCService;
            LandingPageView.journal = journal;
            LandingPageView.metricsReporter = metricsReporter;
            LandingPageView.enableBackup = enableBackup;
            LandingPageView.selectiveSyncManager = selectiveSyncManager;
        }

        private void InitializeWebViewer()
        {
            // The handler is attached before DocumentText is set, so the injection runs once the
            // page has finished loading.
            LandingPageWebBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(InjectCSS);
            LandingPageWebBrowser.DocumentText = LandingPageWebViewResources.indexPage;
        }

        /// <summary>
        /// Expects the page to contain at least one style element, the logo element and both
        /// offline content elements; the lookups are used without null checks.
        /// </summary>
        private void InjectCSS(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs args)
        {
            var htmlDocument = LandingPageWebBrowser.Document;

            // Inject CSS for content styling

            var styleTag = htmlDocument.GetElementsByTagName("style")[0];
            // Appends mainCSS to the first style tag, with the font URL replaced by a base64 data
            // URI so the page needs no font file on disk; if mainCSS lacks that exact url(...)
            // text, the CSS is appended unchanged.
            styleTag.InnerText = styleTag.InnerText + " " + LandingPageWebViewResources.mainCSS.Replace("url('webfonts/AmazonEmber_Rg.ttf') format('truetype')", "url(data:font/ttf;base64," + Convert.ToBase64String(LandingPageWebViewResources.AmazonEmber_Rg) + ")");

            // Inject WorkDocs logo

            var logoElement = htmlDocument.GetElementById("DorvaTorLogo");
            // The logo src is edited by string replacement, so only the packaged-resource path
            // inside it becomes a data URI and any other src is left as it is.
            string currentSrc = logoElement.GetAttribute("src");
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The logo image is written to memory as PNG so its bytes can be base64-encoded
                // into the src attribute.
                var logo = IconResources.WorkDocs_logo___white;
                logo.Save(memoryStream, ImageFormat.Png);
                logoElement.SetAttribute("src", currentSrc.Replace("local:LanraVoDriveCommon;component/Assets/WorkDocs logo - white.png",
                                                                   "data:image/png;base64," + Convert.ToBase64String(memoryStream.ToArray())));
            }

            currentSrc = logoElement.GetAttribute("src");

            var mainContentElements = htmlDocument.GetElementById("LandingPage_InfoMainContent_Offline");
            var subContentElements = htmlDocument.GetElementById("LandingPage_InfoSubContent_Offline");
            // InnerText sets the resource strings as plain text, not as markup.
            mainContentElements.InnerText = StringResources.LandingPage_InfoMainContent_Offline;
            subContentElements.InnerText = StringResources.LandingPage_InfoSubContent_Offline;
        }

        /// <summary>
        /// Builds the window only when none is cached, passing the optional controller or null;
        /// with showWindow false it builds the window without showing it. The open.window metric is
        /// counted per creation, not per show.
        /// </summary>
        public static void ShowWindow(Optional<ISearchController> searchWindow, bool showWindow = true)
        {
            if (instance == null)
            {
                metricsReporter.RecordCount(LANDING_WINDOW_METRIC, "open.window", 1);
                instance = new LandingPageView(searchWindow.ValueOrDefault(null));
            }

            try
            {
                if (showWindow)
                {
                    // If Show throws InvalidOperationException, the cached instance is dropped so
                    // the next call builds a fresh window; nothing is shown in this call.
                    instance?.Show();
                }
            }
            catch (System.InvalidOperationException)
            {
                instance = null;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (e != null)
            {
                // Cancelling the close keeps the instance alive, so ShowWindow can show it again
                // instead of building a new one.
                e.Cancel = true;
            }

            Hide();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Clearing the cache lets the next ShowWindow build a new window.
            instance = null;

            base.OnClosed(e);
        }

        private void Click_About(Object sender, RoutedEventArgs e)
        {
            ipcService.ShowAboutWindow();
        }

        private void Click_ChangeWorkDocsSite(Object sender, RoutedEventArgs e)
        {
            // Deregisters from the current site and exits the app.
            ipcService.DeregisterAndExitApp();
        }

        private void Click_OpenBackupApp(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure here is logged and reported in a message box, so the exception does
                // not escape the click handler.
                ipcService.OpenBackupApp();
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while opening Backup UI", ex);
                MessageBox.Show("Error occurred while opening Backup window. Please try again later", "Amazon Workdocs Backup");
            }
        }

        private void Click_ExitDrive(Object sender, RoutedEventArgs e)
        {
            ipcService.ExitApp();
        }

        private void Click_OpenDriveInExplorer(object sender, RoutedEventArgs e)
        {
            ipcService.OpenDriveInExplorer();
        }

        private void Click_ProductDocumentation(object sender, RoutedEventArgs e)
        {
            // The usage metric is recorded before the product docs URL from the view model is
            // opened with the shell.
            metricsReporter.RecordCount(Constants.UI_USAGE_METRIC_NAME, "Windows.ProdDocsTroubleshoot", 1);

            Process.Start(landingPageViewModel.ProductDocsUrlAddress);
        }

        private void Click_OpenDriveInWebBrowser(object sender, RoutedEventArgs e)
        {
            ipcService.OpenMyDocumentsInDefaultWebBrowser();
        }

        private void Click_RecoveredFiles(object sender, RoutedEventArgs e)
        {
            ipcService.OpenRecoveredFiles();
        }

        private void Click_ReportIssue(object sender, RoutedEventArgs e)
        {
            ipcService.InitiateLogUpload();
        }

        private void Loaded_Refresh(object sender, RoutedEventArgs e)
        {
            if (e.Source is MenuItem menu)
            {
                // Evaluated each time the Refresh item loads, so it is enabled only while the
                // journal reports empty at that moment.
                menu.IsEnabled = journal.IsEmpty();
            }
        }

        private void Click_Refresh(object sender, RoutedEventArgs e)
        {
            // Restarts the client and cleans its cache.
            ipcService.RestartAndCleanCache();
        }

        private void Click_ToggleSyncFavoritesForOfflineUse(Object sender, RoutedEventArgs e)
        {
            // The toggle call returns the new status, and the view model takes that value instead
            // of flipping its own copy.
            landingPageViewModel.DriveSyncFavoritesStatus = ipcService.SwitchSyncFavoritesStatus();
        }

        private void Click_TogglePauseFileSync(Object sender, RoutedEventArgs e)
        {
            landingPageViewModel.DriveOfflineModeStatus = ipcService.SwitchOfflineModeStatus();
        }

        private void Click_UserGuide(object sender, RoutedEventArgs e)
        {
            ipcService.OpenUserGuideInDefaultWebBrowser();
        }

        private void SearchBarGotFocusHandler(object sender, RoutedEventArgs e)
        {
            var sBar = sender as TextBox;

            if (sBar != null)
            {
                // Saves the current text and clears the box; on losing focus the saved text is put
                // back, which replaces anything the user typed.
                searchTextBoxPlaceholder = sBar.Text;
                sBar.Clear();
            }
        }

        private void SearchBarLostFocusHandler(object sender, RoutedEventArgs e)
        {
            var sBar = sender as TextBox;

            if (sBar != null)
            {
                sBar.Text = searchTextBoxPlaceholder;
            }
        }

        private void SearchBarKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // The null-conditional calls skip the search when no controller was passed in.
                searchController?.SetAndSearchWithQuery(SearchTextBox.Text);
                searchController?.ShowWindow();
            }
        }

        private void ResetWindowPosition()
        {
            // Only the work area's size is used, with the origin fixed at 0,0. Example: a
            // 1920x1040 work area and a 400x600 window give Left 1520 and Top 440.
            Rectangle workingArea = new System.Drawing.Rectangle(0, 0, (int)System.Windows.SystemParameters.WorkArea.Width, (int)System.Windows.SystemParameters.WorkArea.Height);

            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;

            // Caps the window size at the work area so it cannot grow past the screen.
            this.MaxHeight = workingArea.Height; 
            this.MaxWidth = workingArea.Width;
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            ResetWindowPosition();
        }

        private void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            (sender as Window).WindowState = WindowState.Normal;
            (sender as Window).ShowInTaskbar = true;

            ResetWindowPosition();

            // Subscribed on Loaded and removed on Unloaded; the removal works because a new
            // delegate for the same instance method compares equal.
            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            SystemEvents.DisplaySettingsChanged -= new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        private void Window_Deactivated(Object sender, EventArgs e)
        {
            var window = sender as Window;

            if (window != null)
            {
                // Hiding on deactivation makes a click anywhere else dismiss the window.
                window.Hide();
            }
        }

        private void Window_Activated(Object sender, EventArgs e)
        {
            var window = sender as Window;

            if (window != null)
            {
                // Re-pinning on each activation keeps the window in the corner even if it was
                // moved while hidden.
                ResetWindowPosition();
                window.Focus();
            }
        }

        private void ContextMenu_Click(Object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null && button.ContextMenu != null)
            {
                button.ContextMenu.IsOpen = true;

                // The metric is picked by whether the button's string form ends with Settings.xaml
                // or Help.xaml, ignoring case; other buttons open their menu without recording a
                // metric.
                if (sender.ToString().EndsWith("Settings.xaml", StringComparison.CurrentCultureIgnoreCase))
                {
                    metricsReporter.RecordCount(Constants.UI_USAGE_METRIC_NAME, "Windows.SettingsMenu", 1);
                }
                else if (sender.ToString().EndsWith("Help.xaml", StringComparison.CurrentCultureIgnoreCase))
                {
                    metricsReporter.RecordCount(Constants.UI_USAGE_METRIC_NAME, "Windows.HelpMenu", 1);
                }
            }
        }

        private void Click_WorkOffline(object sender, RoutedEventArgs e)
        {
            // Only a visible OfflineSelectionWindow blocks a new one; hidden ones are ignored.
            foreach (Window openWindow in Application.Current.Windows)
            {
                if (openWindow.GetType() == typeof(OfflineSelectionWindow) && openWindow.Visibility == Visibility.Visible)
                {
                    return;
                }
            }

            var introPage = new OfflineSelectionIntroView();
            // The intro page also gets the feature manager; the main page below does not.
            introPage.Initialize(availabilityTracker, featureManager, selectiveSyncManager, ipcService);

            var mainPage = new OfflineSelectionView();
            mainPage.Initialize(availabilityTracker, selectiveSyncManager, ipcService);

            var window = new OfflineSelectionWindow(introPage, mainPage) { WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = introPage };

            // Both pages get the window as context only after it exists, because the window itself
            // is built from both pages.
            introPage.SetContext(window);
            mainPage.SetContext(window);

            // Content is first set to the intro page, and ShowIntroView opens the window on that
            // page.
            window.ShowIntroView();
        }
    }
}
