/*
 * COM-visible overlay handler showing the favorite icon on paths whose reported status is
 * FAVORITE.
 */
using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;
using JaldaTec.Properties;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class FavoriteIconOverlay : BaseIconOverlay
    {
        public FavoriteIconOverlay() : base(ResourceStatus.FAVORITE, Resources.FavoriteOverlayIcon)
        {

        }
    }
}
