using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Amazon.Runtime;
using RenvaLia.StorageProvider.Exceptions;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs.Util
{
    public static class ExceptionUtils
    {
        private const int ERROR_HANDLE_DISK_FULL = 0x27;
        private const int ERROR_DISK_FULL = 0x70;
        private static readonly Regex S3_ERROR_FIELD = new Regex("<(Code|RequestId|HostId)>([^<]*)</");

        /// <returns>the Windows error code that the exception's HRESULT carries</returns>
        public static int HResultToErrorCode(this Exception e)
        {
            return e.HResult & 0xFFFF;
        }

        /// <returns>whether the write failed for want of disk space</returns>
        public static bool IsDiskFull(IOException e)
        {
            int errorCode = e.HResultToErrorCode();
            return errorCode == ERROR_DISK_FULL || errorCode == ERROR_HANDLE_DISK_FULL;
        }

        /// <returns>whether the service refused the call for coming too often</returns>
        public static bool IsThrottling(Exception e)
        {
            return e is ThrottlingException ||
                   e is AmazonServiceException s && ((int)s.StatusCode == 429 || s.ErrorCode == "ThrottlingException");
        }

        /// <returns>whether the service refused the call's access token</returns>
        public static bool IsUnauthorized(Exception e)
        {
            return e is AmazonServiceException s && s.StatusCode == HttpStatusCode.Unauthorized ||
                   (e as WebException)?.Response is HttpWebResponse r && r.StatusCode == HttpStatusCode.Unauthorized;
        }

        /// <returns>the S3 error that the failed download's answer holds, if it holds one</returns>
        public static Optional<S3DownloadError> GetS3DownloadErrorSafely(WebException e)
        {
            try
            {
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    S3DownloadError error = new S3DownloadError();
                    foreach (Match field in S3_ERROR_FIELD.Matches(reader.ReadToEnd()))
                    {
                        typeof(S3DownloadError).GetField(field.Groups[1].Value).SetValue(error, field.Groups[2].Value);
                    }
                    return error.Code == null ? Optional.Empty<S3DownloadError>() : Optional.Of(error);
                }
            }
            catch (Exception)
            {
                return Optional.Empty<S3DownloadError>();
            }
        }

        /// <returns>whether S3 could not decrypt the object with its KMS key</returns>
        public static bool IsKMSError(S3DownloadError error)
        {
            return error.Code != null && error.Code.StartsWith("KMS", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The error that S3 answers a failed download with.
    /// </summary>
    public class S3DownloadError
    {
        public string Code;
        public string RequestId;
        public string HostId;

        public override string ToString()
        {
            return "Code=" + Code + ", RequestId=" + RequestId + ", HostId=" + HostId;
        }
    }
}
