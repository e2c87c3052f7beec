using System.Collections.Generic;

namespace RenvaLia.S3Util
{
    public class S3UploadMetadata
    {
        /// <summary>
        /// The url which is to be used to upload the file to S3
        /// </summary>
        public readonly string UploadUrl;

        /// <summary>
        /// The map of headers which are to be used on the json
        /// </summary>
        public readonly Dictionary<string, string> SignedHeaders;
        
        /// <summary>
        /// Both references are stored as given. The header dictionary is not copied, so later
        /// changes by the caller show through.
        /// </summary>
        public S3UploadMetadata(
            string uploadUrl,
            Dictionary<string,string> signedHeaders)
        {
            this.UploadUrl = uploadUrl;
            this.SignedHeaders = signedHeaders;
        }
    }
}
