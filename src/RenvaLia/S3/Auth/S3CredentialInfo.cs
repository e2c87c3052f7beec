using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace RenvaLia.S3.Auth
{
    /// <summary>
    /// Class to capture the S3 Credentials and non secret anonymous information required to access S3.
    /// </summary>
    public class S3CredentialInfo
    {
        /// <summary>
        /// Only the region name is resolved on construction. Keys and bucket are stored as given
        /// and are never checked here.
        /// </summary>
        public S3CredentialInfo(string accessKey, string secretKey, string bucketName, string regionName)
        {
            AccessKey = accessKey;
            SecretKey = secretKey;
            BucketName = bucketName;
            Region = RegionEndpoint.GetBySystemName(regionName);
        }

        public string AccessKey { get; }
        public string SecretKey { get; }

        public string BucketName { get; }

        public RegionEndpoint Region { get; }

        /// <summary>
        /// Verify S3Credentials and validate if S3 is accessible with these credentials.
        /// </summary>
        /// <param name="accessKey">accessKey for S3Credential</param>
        /// <param name="secretKey">secretKey for S3Credential</param>
        /// <param name="bucketName">bucketName the S3 bucket</param>
        /// <param name="regionName">Region where S3 is located</param>
        public static bool VerifyCredentials(string accessKey, string secretKey, string bucketName, string regionName)
        {
            try
            {
                var bellatiaCreds = new BasicBELLATIACredentials(accessKey, secretKey);
                var s3Client = new AmazonS3Client(bellatiaCreds, RegionEndpoint.GetBySystemName(regionName));
                var listRequest = new ListObjectsV2Request
                {
                    BucketName = bucketName,
                    MaxKeys = 2,
                };
                s3Client.ListObjectsV2(listRequest);
                return true;
            }
            //return false if S3 cannot be accessed.
            catch
            {
                return false;
            }
        }

        public static S3CredentialInfo GetCredentialInfo(string bucketName)
        {
            return new S3CredentialInfo("accessKey", "secretKey", bucketName, "region");
        }
    }

}
