/*
 * COM-visible overlay handler showing the present icon on paths whose reported status is PRESENT.
 */
using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;
using JaldaTec.Properties;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class PresentIconOverlay : BaseIconOverlay
    {
        public PresentIconOverlay() : base(ResourceStatus.PRESENT, Resources.PresentOverlayIcon)
        {

        }
    }
}
