/*
 * Parses UTF-8 JSON bytes into a TempFilesConfig once, at construction, and returns that same
 * instance on every fetch without any network access. Parse errors surface from the constructor,
 * and Dispose has nothing to release.
 */
using Newtonsoft.Json;
using System.Text;

namespace RenvaLia.TempFiles.Config
{
    public class StaticTempFilesConfigFetcher : ITempFilesConfigFetcher
    {
        private readonly TempFilesConfig tempFilesConfig;

        public StaticTempFilesConfigFetcher(byte[] source)
        {
            string result = Encoding.UTF8.GetString(source);
            tempFilesConfig = JsonConvert.DeserializeObject<TempFilesConfig>(result);
        }

        public TempFilesConfig FetchTempFilesConfig()
        {
            return tempFilesConfig;
        }

        public void Dispose()
        {
        }
    }
}
