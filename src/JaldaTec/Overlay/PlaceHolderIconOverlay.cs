/*
 * COM-visible overlay handler showing the placeholder icon on paths whose reported status is
 * PLACE_HOLDER.
 */
using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;
using JaldaTec.Properties;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class PlaceHolderIconOverlay : BaseIconOverlay
    {
        public PlaceHolderIconOverlay() : base(ResourceStatus.PLACE_HOLDER, Resources.PlaceHolderOverlayIcon)
        {

        }
    }
}
