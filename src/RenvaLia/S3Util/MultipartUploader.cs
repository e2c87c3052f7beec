/*
 * Declares the threshold method each multipart uploader supplies, along with a shared metrics
 * reporter and a one-megabyte constant.
 */
using IxbeRex.Metrics;

namespace RenvaLia.S3Util
{
    public abstract class MultipartUploader
    {
        internal MetricsReporter metricsReporter;
        internal const long ONE_MB = 1 * 1024 * 1024;

       
        #region abstract methods

        public abstract long getMultipartUploadCriteriaBytes();

        #endregion abstractmethods
    }
}
