using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DordeLix.IPC;
using log4net;
using RenvaLia.SelectiveSync;
using RenvaLia.Util;

namespace AlbeRix.View.OfflineSelection
{
    public partial class OfflineSelectionView : UserControl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OfflineSelectionView));

        private IAvailabilityTracker availabilityTracker;
        private ISelectiveSyncManager selectiveSyncManager;
        private OfflineSelectionWindow window;

        public OfflineSelectionView()
        {
            InitializeComponent();
        }

        /// <param name="ipcService">not read: the folders are kept offline through the selective sync manager</param>
        public void Initialize(IAvailabilityTracker availabilityTracker, ISelectiveSyncManager selectiveSyncManager,
            IWDWinClientIPCService ipcService)
        {
            this.availabilityTracker = availabilityTracker;
            this.selectiveSyncManager = selectiveSyncManager;
        }

        public void SetContext(OfflineSelectionWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// Lists the folders of My Documents, each checked when it is kept offline.
        /// </summary>
        public async void LoadFolders()
        {
            StatusTextBlock.Text = "Loading...";
            try
            {
                List<OfflineSelectionFolder> folders = await Task.Run(() => selectiveSyncManager.ListFolders());
                foreach (OfflineSelectionFolder folder in folders)
                {
                    FoldersPanel.Children.Add(new CheckBox { Content = folder.Name, IsChecked = folder.IsOffline, Tag = folder });
                }
                StatusTextBlock.Text = "";
                SaveButton.IsEnabled = true;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to list the folders", e);
                StatusTextBlock.Text = CommonUIMessaging.UnavailableCustomerMessage(availabilityTracker.GetUnavailableReasons());
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveButton.IsEnabled = false;
            var changed = FoldersPanel.Children.OfType<CheckBox>()
                .Where(box => ((OfflineSelectionFolder)box.Tag).IsOffline != (box.IsChecked == true))
                .Select(box => Tuple.Create((OfflineSelectionFolder)box.Tag, box.IsChecked == true))
                .ToList();
            try
            {
                await Task.Run(() => changed.ForEach(change => selectiveSyncManager.SetOffline(change.Item1, change.Item2)));
                window.Close();
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to keep the folders offline", ex);
                StatusTextBlock.Text = CommonUIMessaging.UnavailableCustomerMessage(availabilityTracker.GetUnavailableReasons());
                SaveButton.IsEnabled = true;
            }
        }
    }
}
