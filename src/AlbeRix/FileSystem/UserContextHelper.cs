/*
 * Gets the managed WDUserContext held behind a WDFileInfo's user-context pointer, and treats a
 * zero pointer as no context; both public methods share one private lookup.
 */
using RenvaLia.FileSystem;
using System;

namespace AlbeRix.FileSystem
{
    public static class UserContextHelper
    {
        public static WDUserContext GetUserContext(WDFileInfo wdFileInfo)
        {
            return GetContext(wdFileInfo);
        }

        public static Int64? GetFileId(WDFileInfo wdFileInfo)
        {
            // Stays null when no context is attached.
            Int64? result = null;
            WDUserContext context = GetContext(wdFileInfo);
            if (context != null)
            {
                result = context.FileId;
            }
            return result;
        }

        private static WDUserContext GetContext(WDFileInfo wdFileInfo)
        {
            IntPtr userContextPtr = wdFileInfo.UserContext();
            WDUserContext context = null;
            if (userContextPtr != IntPtr.Zero)
            {
                // The pointer must come from GCHandle.ToIntPtr on a handle that is still
                // allocated, and the cast throws if the target is not a WDUserContext.
                context = (WDUserContext)System.Runtime.InteropServices.GCHandle.FromIntPtr(userContextPtr).Target;
            }
            return context;
        }
    }
}
