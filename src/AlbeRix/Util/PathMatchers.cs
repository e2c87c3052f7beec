/*
 * Builds named path predicates over the app's data folders. One excludes the cache links folder,
 * one matches logs, and a factory builds matchers for cached files in a given metadata state.
 */
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using IxbeRex;
using IxbeRex.Metrics;
using System.IO;

namespace AlbeRix.Util
{
    public static class PathMatchers
    {
        public static readonly PathMatcher ALL = new PathMatcher("All", path =>
        {
            return !path.StartsWith(Path.Combine(Constants.CACHE_DATA_PATH, "links"));
        });

        public static PathMatcher CreateCacheMatcher
            (
                string name,
                bool? longPathSupported,
                ICacheManager cacheManager,
                IMetadataManager metadataManager,
                ResourceState expectedState
             )
        {
            string pathPrefix = "";
            // A null longPathSupported counts as false. When it is true, the \\?\ prefix is added
            // before the path is converted to a relative path.
            if (longPathSupported.GetValueOrDefault(false))
            {
                pathPrefix = @"\\?\";
            }

            return new PathMatcher(name, path =>
            {
                // Only paths under the cache folder are considered; a path with no metadata or a
                // different state does not match.
                if (path.StartsWith(Path.Combine(Constants.CACHE_DATA_PATH, "cache")))
                {
                    string relPath = cacheManager.ToRelativePath(pathPrefix + path);
                    if (metadataManager.TryGetValue(relPath, out var metadata)
                    && expectedState.Equals(metadata.State))
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        public static readonly PathMatcher LOGS = new PathMatcher
            (
                "Logs",
                path => path.StartsWith(Constants.LOGS_PATH)
            );
    }
}
