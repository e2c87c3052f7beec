/*
 * COM-visible overlay handler showing the syncing icon on paths whose reported status is SYNCING.
 */
using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;
using JaldaTec.Properties;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class SyncingIconOverlay : BaseIconOverlay
    {

        public SyncingIconOverlay() : base(ResourceStatus.SYNCING, Resources.SyncingOverlayIcon)
        {

        }
    }
}
