// Replacement of the Amazon SDK's S3 client settings (the SDK is not used; see README, stubs/).
namespace Amazon.S3
{
    /// <summary>
    /// The settings of an <see cref="AmazonS3Client"/>. Subclasses may set the private _userAgent field by reflection,
    /// as they would with the SDK's class.
    /// </summary>
    public class AmazonS3Config
    {
        private string _userAgent = "aws-sdk-dotnet-stub";

        public string UserAgent
        {
            get { return _userAgent; }
        }

        public RegionEndpoint RegionEndpoint { get; set; }
    }
}
