using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class PlaceHolderIconOverlay : BaseIconOverlay
    {
        public PlaceHolderIconOverlay() : base(ResourceStatus.METADATA_ONLY)
        {

        }
    }
}
