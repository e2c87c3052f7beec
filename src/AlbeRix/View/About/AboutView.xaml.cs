/*
 * Shows a single About window. Each ShowWindow call closes the previous window and builds a fresh
 * one, whose version label and three hyperlinks are filled from shared constants. It also records
 * an open count, but only if a metrics reporter was set beforehand.
 */
using System.Windows;
using System.Windows.Navigation;

namespace AlbeRix.View.About
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Window
    {
        private static readonly string ABOUT_WINDOW_METRIC = "AboutWindow";
        /// <summary>
        /// This is static and optional. SetMetricsReporter must be called before ShowWindow for
        /// opens to be counted, and when it is null ShowWindow skips recording.
        /// </summary>
        private static IxbeRex.Metrics.IMetricsReporter metricsReporter;
        private static AboutView instance = null;

        public AboutView()
        {
            InitializeComponent();
            DataContext = new AboutViewModel();
            VersionLabel.Text = string.Format(IxbeRex.Assets.StringResources.SysTray_Notification_AppVersion, IxbeRex.Constants.VERSION);
            SetLink(HelpLink, IxbeRex.Constants.HELP_LINK);
            SetLink(TOSLink, IxbeRex.Constants.TERMS_OF_USE_LINK);
            SetLink(EULALink, IxbeRex.Constants.EULA_LINK);
        }

        /// <summary>
        /// The same string serves as both the navigation target and the visible link text. The
        /// System.Uri constructor throws if the string is not a valid absolute URI, which would
        /// abort the window's constructor.
        /// </summary>
        private static void SetLink(System.Windows.Documents.Hyperlink link, string uri)
        {
            link.NavigateUri = new System.Uri(uri);
            link.Inlines.Add(uri);
        }

        public static void SetMetricsReporter(IxbeRex.Metrics.IMetricsReporter reporter)
        {
            metricsReporter = reporter;
        }

        /// <summary>
        /// ShowWindow, closes any instance already opened and opens a new one
        /// </summary>
        public static void ShowWindow()
        {
            instance?.Close();
            instance = new AboutView();
            instance.Show();
            instance.Activate();
            metricsReporter?.RecordCount(ABOUT_WINDOW_METRIC, "open.window", 1);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Links with no target are ignored. Otherwise opening is handed to the view model,
            // which happens only if DataContext is still an AboutViewModel.
            if (e.Uri == null)
            {
                return;
            }
            (this.DataContext as AboutViewModel)?.NavigateToUri(e.Uri);
        }
    }
}
