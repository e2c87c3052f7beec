using System.Linq;
using System.Threading.Tasks;
using RenvaLia.Cache.Model;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Switches favorites syncing on or off and refreshes cached metadata. Both refresh methods
    /// resolve to the number of resources refreshed.
    /// </summary>
    public interface IFavoriteResourceRefresher
    {
        /// <summary>
        /// Set the sync favorites status from on to off or from off to on.
        /// </summary>
        /// <returns>Returns if the new favorites refresh status is on.</returns>
        bool ToggleSyncFavoritesStatus();

        /// <summary>
        /// Set the sync favorites status to a user selected value.
        /// </summary>
        /// <param name="newSyncFavoritesStatus">New status for syncing favorites.</param>
        /// <returns>If new status is a change from old status.</returns>
        bool SetSyncFavoritesStatus(bool newSyncFavoritesStatus);

        /// <summary>
        /// Refresh the cached metadata for any resources that have been updated.
        /// </summary>
        /// <returns>Returns the number of resources refreshed</returns>
        Task<int> RefreshResources(bool forceRecursive);

        /// <summary>
        /// Refresh the cached metadata for a folder or file
        /// </summary>
        /// <param name="favorite">The resource/id and type of favorite</param>
        /// <returns>Returns the number of resources refreshed</returns>
        Task<int> RefreshFavorite(FavoriteResource favorite);
    }
}
