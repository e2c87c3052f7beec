using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IxbeRex.Util;
using RenvaLia.Native;

namespace AlbeRix.View.SystemTray
{
    /// <summary>
    /// The drive's icon in the Windows notification area: its status text, menu, clicks and balloons.
    /// </summary>
    public interface IWindowsSystemNotification : ISystemNotification, IIconSystemNotification, IPopupSystemNotification
    {
        new void ShowNotification(string message);

        void SetContextMenu(List<ToolStripItem> menuItems);

        /// <summary>
        /// Shows the items of the menu that are in the set and hides the others.
        /// </summary>
        void UpdateVisibleItemsInContextMenu(ISet<ToolStripItem> visibleMenuItems);

        void SetLeftClickEventHandler(EventHandler onClick);

        void SetClickEventHandler(EventHandler onClick);

        /// <summary>
        /// Shows the message and waits for the delay, so that it is seen before what follows.
        /// </summary>
        void ShowNotification(string message, TimeSpan delay);
    }
}
