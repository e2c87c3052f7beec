/*
 * COM-visible overlay handler showing the lock icon on paths whose reported status is LOCKED.
 */
using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;
using JaldaTec.Properties;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class LockIconOverlay : BaseIconOverlay
    {
        public LockIconOverlay() : base(ResourceStatus.LOCKED, Resources.LockOverlayIcon)
        {

        }
    }
}
