using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class SyncingIconOverlay : BaseIconOverlay
    {

        public SyncingIconOverlay() : base(ResourceStatus.SYNCING)
        {

        }
    }
}
