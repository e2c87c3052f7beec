using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IxbeRex;
using IxbeRex.Assets;
using RenvaLia.Util;

namespace AlbeRix.View.LandingPage
{
    /// <summary>
    /// The state of the drive that the landing page shows.
    /// </summary>
    public class LandingPageViewModel : INotifyPropertyChanged
    {
        private bool driveOfflineModeStatus;
        private bool driveSyncFavoritesStatus;
        private string driveAvailabilityStatus = "";
        private bool isOpenBackupVisible;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Whether the file sync is paused (the drive works offline).
        /// </summary>
        public bool DriveOfflineModeStatus
        {
            get { return driveOfflineModeStatus; }
            set { driveOfflineModeStatus = value; OnPropertyChanged(); }
        }

        public bool DriveSyncFavoritesStatus
        {
            get { return driveSyncFavoritesStatus; }
            set { driveSyncFavoritesStatus = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Why the drive is unavailable; empty when it is available.
        /// </summary>
        public string DriveAvailabilityStatus
        {
            get { return driveAvailabilityStatus; }
            set { driveAvailabilityStatus = value; OnPropertyChanged(); }
        }

        public bool IsOpenBackupVisible
        {
            get { return isOpenBackupVisible; }
            set { isOpenBackupVisible = value; OnPropertyChanged(); }
        }

        public string ProductDocsUrlAddress => Constants.PRODUCT_DOCS_LINK;

        public static string GetDriveAvailabilityState(IImmutableSet<UnavailableReason> reasons)
        {
            if (reasons.Count == 0)
            {
                return "";
            }
            if (reasons.Contains(UnavailableReason.USER_SELECTED_OFFLINE_MODE))
            {
                return StringResources.LandingPage_DriveStatus_Paused;
            }
            return reasons.Contains(UnavailableReason.UNAUTHENTICATED)
                ? StringResources.LandingPage_DriveStatus_Unauthenticated
                : StringResources.LandingPage_DriveStatus_Offline;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
