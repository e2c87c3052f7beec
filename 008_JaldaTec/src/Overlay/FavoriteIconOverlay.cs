using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class FavoriteIconOverlay : BaseIconOverlay
    {
        public FavoriteIconOverlay() : base(ResourceStatus.AVAILABLE_OFFLINE)
        {

        }
    }
}
