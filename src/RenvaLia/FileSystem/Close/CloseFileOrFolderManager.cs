/*
 * Runs a caller-supplied close action and then releases the file system reference recorded in the
 * file's user context.
 */
using System;
using AlbeRix.FileSystem;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.FileSystem.Close
{
    public class CloseFileOrFolderManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CloseFileOrFolderManager));

        private readonly FileSystemReferenceHelper fileSystemReferenceHelper;

        public CloseFileOrFolderManager(FileSystemReferenceHelper fileSystemReferenceHelper)
        {
            this.fileSystemReferenceHelper = Objects.RequireNonNull(fileSystemReferenceHelper);
        }

        public void CloseFileOrFolder(WDFileInfo wdFileInfo, MetricsReport metricsReport, Action PerformClose)
        {
            // The context is read before PerformClose runs; if PerformClose throws, no release is
            // attempted.
            WDUserContext userContext = UserContextHelper.GetUserContext(wdFileInfo);

            //
            // Perform
            //
            PerformClose();

            //
            // Release reference
            //
            if (userContext != null && userContext.FileId.HasValue && userContext.ReferenceId != null)
            {
                // Release happens only when the context carries both a file ID and a reference ID.
                // A failed release is logged as a warning and swallowed, so the close still
                // completes.
                try
                {
                    fileSystemReferenceHelper.ReleaseReference(userContext.FileId.Value, userContext.ReferenceId);
                }
                catch (Exception e)
                {
                    LOG.Warn($"Unable to release reference: fileId='{userContext.FileId.Value}', referenceId='{userContext.ReferenceId}', path='{wdFileInfo.Path}'", e);
                }
            }
        }
    }
}
