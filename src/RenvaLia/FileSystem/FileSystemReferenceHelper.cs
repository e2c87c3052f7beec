/*
 * Ties hard-link creation and reference taking together for file operations, and every path
 * through it ends in refManager.TakeReference, which hands a reference id to a callback and
 * returns the callback's result. For open and create requests, the action runs inside that
 * callback, and the file id and reference id are then recorded on the handle's user context. Write
 * requests first get a file id from the hard-link manager, reusing an id stored on the user
 * context when the feature flag allows it. ReleaseReference is the counterpart, called with the
 * same file id and reference id.
 */
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using RenvaLia.Reference;
using AlbeRix.FileSystem;
using IxbeRex.Util;
using log4net;
using System;
using System.Runtime.InteropServices;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FileSystem
{
    public class FileSystemReferenceHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileSystemReferenceHelper));

        private readonly IFeatureManager featureManager;
        private readonly IHardLinkManager hardLinkManager;
        private readonly IReferenceManager<long> refManager;


        public FileSystemReferenceHelper(IFeatureManager featureManager, IHardLinkManager hardLinkManager, IReferenceManager<long> refManager)
        {
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.hardLinkManager = Objects.RequireNonNull(hardLinkManager);
            this.refManager = Objects.RequireNonNull(refManager);
        }

        /// <summary>
        ///     Optimization: Storing the hardlink to userContext, such that same hardlink could be reused by WinFSP
        ///     when write is called in the future using the same handle.
        /// </summary>
        /// <param name="wdFileInfo">file info associated with the open request</param>
        /// <param name="fileId">file id associated with the open request</param>
        /// <param name="action">action to perform thereafter</param>
        public void AddReferenceForCreateOrOpen(WDFileInfo wdFileInfo, long? fileId, Action action)
        {
            // Without a file id there is nothing to reference, so the action runs directly and
            // neither a reference nor a user-context entry is made.
            if (!fileId.HasValue)
            {
                action();
                return;
            }

            string referenceId;
            // The action runs inside the reference callback, so the reference is held while it
            // executes. The user context is written only after the action returns, so an exception
            // from the action leaves the context untouched.
            AddReference(fileId.Value, out referenceId, (string refId) =>
            {
                action();
                StoreReferenceOnUserContext(wdFileInfo.UserContext(), fileId.Value, refId);
                return (object)null; // To cast it into a valid Func.
            });
        }

        public T AddReferenceForWriteOperation<T>(WDFileInfo wdFileInfo, Func<long, string, T> action)
        {
            var writeFileId = 0L;

            // With the flag on, a file id saved on the user context by an earlier open is passed
            // to CreateHardLink along with the path. If none is stored, or the flag is off, only
            // the path is given.
            if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.GetFileIdFromUserContext))
            {
                long? fileId = UserContextHelper.GetFileId(wdFileInfo);
                writeFileId = fileId.HasValue
                    ? hardLinkManager.CreateHardLink(wdFileInfo.Path, fileId.Value)
                    : hardLinkManager.CreateHardLink(wdFileInfo.Path);
            }
            else
            {
                writeFileId = hardLinkManager.CreateHardLink(wdFileInfo.Path);
            }

            string referenceId;
            // The id from the hard-link manager is both the key the reference is taken under and
            // the first argument to the action, so the action works with the same id it is
            // referenced by.
            return AddReference(writeFileId, out referenceId, refId => action(writeFileId, refId));
        }

        public T AddReference<T>(long fileId, out string referenceId, Func<string, T> action)
        {
            return refManager.TakeReference(fileId, out referenceId, action);
        }

        public void ReleaseReference(long fileId, string referenceId)
        {
            refManager.ReleaseReference(fileId, referenceId);
        }

        private void StoreReferenceOnUserContext(IntPtr userContextPtr, long fileId, string referenceId)
        {
            // A zero pointer means the handle carries no user context, and nothing is recorded.
            if (userContextPtr != IntPtr.Zero)
            {
                // The pointer is a GCHandle to a WDUserContext. Turning it back into the managed
                // object lets the fields be set on the very context the handle keeps.
                WDUserContext userContext = (WDUserContext)GCHandle.FromIntPtr(userContextPtr).Target;

                // Only set reference once per userContext to avoid releasing duplicate references.
                if (userContext.ReferenceId == null)
                {
                    userContext.FileId = fileId;
                    userContext.ReferenceId = referenceId;
                }
            }
        }
    }
}
