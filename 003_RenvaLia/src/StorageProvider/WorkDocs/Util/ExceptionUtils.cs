using System;

namespace RenvaLia.StorageProvider.WorkDocs.Util
{
    public static class ExceptionUtils
    {
        /// <returns>the Windows error code that the exception's HRESULT carries</returns>
        public static int HResultToErrorCode(this Exception e)
        {
            return e.HResult & 0xFFFF;
        }
    }
}
