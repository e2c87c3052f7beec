/*
 * Builds system-tray menu items whose check mark mirrors a boolean state and whose click flips
 * that state. Each public factory supplies a state reader plus a toggle action that records the
 * new value as a metric count of 1 or 0. The shared builder wires these into a Click handler that
 * re-reads the state to refresh the check mark. Through an out parameter it also returns a
 * function that runs the same handler from code and reports the resulting state.
 */
using RenvaLia.Cache;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using System;
using System.Windows.Forms;

namespace AlbeRix.View.SystemTray
{
    public static class ToggleMenuItemFactory
    {
        public static ToolStripMenuItem CreateSyncFavoritesToggleMenuItem(IFavoriteDataManager favoriteDataManager, IFavoriteResourceRefresher favoriteResourceRefresher, IMetricsReporter metricsReporter, out Func<bool> syncFavoritesToggleFunc)
        {
            return CreateToggleMenuItem(StringResources.SysTray_Menu_SyncFavorites,
                                        () => favoriteDataManager.IsFavoritesSyncEnabled,
                                        () => ToggleSyncFavoritesStatus(favoriteResourceRefresher, metricsReporter),
                                        /* out */ out syncFavoritesToggleFunc);
        }

        private static void ToggleSyncFavoritesStatus(IFavoriteResourceRefresher favoriteResourceRefresher, IMetricsReporter metricsReporter)
        {
            bool updatedStatusValue = favoriteResourceRefresher.ToggleSyncFavoritesStatus();
            // Records 1 when the toggle reports sync is now on, otherwise 0.
            metricsReporter.RecordCount("SyncFavoritesStatus", "Enabled", updatedStatusValue ? 1 : 0);
        }

        public static ToolStripMenuItem CreateOfflineModeManualToggleMenuItem(ManualSwitchAvailabilityTracker manualAvailabilitySwitch, IMetricsReporter metricsReporter, out Func<bool> offlineModeToggleFunc)
        {
            return CreateToggleMenuItem(StringResources.SysTray_Menu_OfflineModeSwitch,
                                       () => !manualAvailabilitySwitch.IsAvailable(),
                                       () => ToggleAvailabilityStatus(manualAvailabilitySwitch, metricsReporter), /* out */
                                       out offlineModeToggleFunc);
        }

        private static void ToggleAvailabilityStatus(ManualSwitchAvailabilityTracker manualAvailabilitySwitch, IMetricsReporter metricsReporter)
        {
            bool updatedAvailabilityStatus = manualAvailabilitySwitch.ToggleAvailabilityStatus();
            metricsReporter.RecordCount("ManualSwitchStatus", "Available", updatedAvailabilityStatus ? 1 : 0);
        }

        private static ToolStripMenuItem CreateToggleMenuItem(string menuItemText, Func<bool> onDecider, Action onClickAction, out Func<bool> toggleFunc)
        {
            Func<bool> menuCheckedFunc = () => onDecider();

            var toggleEventHandler = new EventHandler(
                (sender, e) =>
                {
                    onClickAction();
                    ToolStripMenuItem clickedItem = sender as ToolStripMenuItem;
                    if (clickedItem != null)
                    {
                        // The state is re-read after the action rather than negated, so the check
                        // mark matches the actual outcome.
                        clickedItem.Checked = menuCheckedFunc();
                    }
                }
            );

            var menuItem = new ToolStripMenuItem
            {
                Checked = menuCheckedFunc(),
                Text = menuItemText
            };
            menuItem.Click += toggleEventHandler;

            toggleFunc = () =>
            {
                // The menu item is passed as sender so the cast in the handler succeeds and the
                // check mark refreshes; the event args are not read.
                toggleEventHandler(menuItem, null); // toggle
                // Returns the decider's value, so for the offline item the result is true when
                // offline, not when available.
                return onDecider();
            };

            return menuItem;
        }
    }
}
