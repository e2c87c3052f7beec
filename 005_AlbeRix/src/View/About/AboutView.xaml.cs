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
        private static IxbeRex.Metrics.IMetricsReporter metricsReporter;
        private static AboutView instance = null;

        public AboutView()
        {
            InitializeComponent();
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
            if (e.Uri == null)
            {
                return;
            }
            (this.DataContext as AboutViewModel)?.NavigateToUri(e.Uri);
        }
    }
}
