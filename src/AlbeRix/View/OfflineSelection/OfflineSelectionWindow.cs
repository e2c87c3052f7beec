using System.Windows;

namespace AlbeRix.View.OfflineSelection
{
    /// <summary>
    /// The "Work offline" wizard: an introduction, then the choice of the folders kept offline.
    /// </summary>
    public class OfflineSelectionWindow : Window
    {
        private readonly OfflineSelectionIntroView introView;
        private readonly OfflineSelectionView mainView;

        public OfflineSelectionWindow(OfflineSelectionIntroView introView, OfflineSelectionView mainView)
        {
            this.introView = introView;
            this.mainView = mainView;
            Title = IxbeRex.Assets.StringResources.Application_Name;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
        }

        public void ShowIntroView()
        {
            Content = introView;
            Show();
            Activate();
        }

        public void ShowMainView()
        {
            Content = mainView;
            mainView.LoadFolders();
        }
    }
}
