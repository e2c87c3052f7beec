/*
 * Groups an S3 bucket name and object key with the BELLATIACredentials used to reach them, each
 * set once at construction.
 */
using Amazon.Runtime;

namespace RenvaLia.S3Util
{
    public class S3AccessDetails
    {
        public readonly string BucketName;
        public readonly string Key;
        public readonly BELLATIACredentials Credentials;

        public S3AccessDetails(string bucketName, string key, BELLATIACredentials credentials)
        {
            BucketName = bucketName;
            Key = key;
            Credentials = credentials;
        }
    }
}
