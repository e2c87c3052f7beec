/*
 * Shell icon overlay handler base that shows its icon on a path only when an IPC service reports
 * that path's status equal to the status given at construction. The IPC client is cached between
 * calls. A failed call drops it, then a fresh client is created and asked once before the answer
 * falls back to false.
 */
using System.Drawing;
using DordeLix.IPC;
using DordeLix.IPC.Client;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

namespace JaldaTec.Overlay.Base
{
    public abstract class BaseIconOverlay : SharpIconOverlayHandler
    {
        private static readonly log4net.ILog LOG = Util.ShellUtils.GetLogger(typeof(BaseIconOverlay));

        public readonly ResourceStatus Status;

        private readonly Icon overlayIcon;

        private IWDWinClientIPCService ipcClient;

        public BaseIconOverlay(ResourceStatus resourceStatus, Icon overlayIcon)
        {
            Status = resourceStatus;
            this.overlayIcon = overlayIcon;
        }

        protected override Icon GetOverlayIcon()
        {
            return overlayIcon;
        }

        protected override int GetPriority()
        {
            return 0;
        }

        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            if (IPCServiceClientFactory.IsIPCOpen(ipcClient))
            {
                try
                {
                    return ipcClient.GetResourceStatus(path) == Status;
                }
                catch
                {
                    // Dropping the broken client makes the step below build a fresh one.
                    ipcClient = null;
                }
            }

            try
            {
                ipcClient = CreateIPCServiceClientInstance();
                return ipcClient.GetResourceStatus(path) == Status;
            }
            catch
            {
                // Any failure, including client creation, means no overlay.
                return false;
            }
        }

        protected virtual IWDWinClientIPCService CreateIPCServiceClientInstance()
        {
            return IPCServiceClientFactory.Instantiate<IWDWinClientIPCService>();
        }
    }
}
