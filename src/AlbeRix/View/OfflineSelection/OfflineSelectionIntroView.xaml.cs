using System.Windows;
using System.Windows.Controls;
using DordeLix.IPC;
using RenvaLia.FeatureManager;
using RenvaLia.SelectiveSync;
using RenvaLia.Util;

namespace AlbeRix.View.OfflineSelection
{
    public partial class OfflineSelectionIntroView : UserControl
    {
        private IWDWinClientIPCService ipcService;
        private OfflineSelectionWindow window;

        public OfflineSelectionIntroView()
        {
            InitializeComponent();
        }

        /// <param name="featureManager">not read, nor is <paramref name="selectiveSyncManager"/>: the next view chooses</param>
        public void Initialize(IAvailabilityTracker availabilityTracker, IFeatureManager featureManager,
            ISelectiveSyncManager selectiveSyncManager, IWDWinClientIPCService ipcService)
        {
            this.ipcService = ipcService;
            var reasons = availabilityTracker.GetUnavailableReasons();
            if (reasons.Count > 0)
            {
                UnavailableTextBlock.Text = CommonUIMessaging.UnavailableCustomerMessage(reasons);
                NextButton.IsEnabled = false;
            }
        }

        public void SetContext(OfflineSelectionWindow window)
        {
            this.window = window;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // The folders kept offline are favorites: they are downloaded when the favorites are synced.
            if (!ipcService.GetSyncFavoritesStatus())
            {
                ipcService.SwitchSyncFavoritesStatus();
            }
            window.ShowMainView();
        }
    }
}
