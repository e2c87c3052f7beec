// Part of the Amazon SDK replacement (see README, stubs/): the local folder that stands for the cloud.
using System;
using System.IO;

namespace Amazon
{
    /// <summary>
    /// The folder that holds the replaced services' data: S3 objects under s3/&lt;bucket&gt;/&lt;key&gt;, the
    /// WorkDocs resources in workdocs.json. Named by the environment variable AMAZON_STUB_STORE.
    /// </summary>
    public static class StubStore
    {
        public const string SETTING = "AMAZON_STUB_STORE";

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(SETTING);
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "amazon-stub-store") : root;
            }
        }

        public static string S3ObjectPath(string bucketName, string key)
        {
            return Path.Combine(Root, "s3", bucketName, key.Replace('\\', '/'));
        }
    }
}
