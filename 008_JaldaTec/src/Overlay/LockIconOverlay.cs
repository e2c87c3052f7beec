using System.Runtime.InteropServices;
using DordeLix.IPC;
using JaldaTec.Overlay.Base;

namespace JaldaTec.Overlay
{
    [ComVisible(true)]
    public class LockIconOverlay : BaseIconOverlay
    {
        public LockIconOverlay() : base(ResourceStatus.LOCKED)
        {

        }
    }
}
