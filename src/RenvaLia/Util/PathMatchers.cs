using System;
using System.IO;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;

namespace RenvaLia.Util
{
    /// <summary>
    /// Util class to create and access <see cref="PathMatcher" />s
    /// </summary>
    public static class PathMatchers
    {
        /// <summary>
        /// Everything except the links folder under the cache data path. StartsWith here is
        /// case-sensitive.
        /// </summary>
        public static readonly PathMatcher ALL = new PathMatcher("All", (path => !path.StartsWith(Path.Combine(Constants.CACHE_DATA_PATH, "links"))));
        public static readonly PathMatcher LOGS = new PathMatcher("Logs", (path => path.StartsWith(Constants.LOGS_PATH)));

        /// <summary>
        /// Creates a new <see cref="PathMatcher" /> scoped for cache_data/cache path and expected <see cref="ResourceState" />
        /// </summary>
        /// <param name="name">Unique name for the matcher to be created</param>
        /// <param name="longPathSupported">true, if OS has long path enabled</param>
        /// <param name="pathConverter">The path converter to convert to relative cache paths</param>
        /// <param name="metadataManager">The metadata manager to read resource state from</param>
        /// <param name="expectedState">The expected resource state for this matcher</param>
        public static PathMatcher CreateCacheMatcher(string name, bool? longPathSupported
            , IPathConverter pathConverter, IMetadataManager metadataManager, ResourceState expectedState)
        {
            return CreateCacheMatcher(name, longPathSupported, pathConverter, metadataManager, Optional.Of(expectedState), path => true);
        }

        /// <summary>
        /// Creates a new <see cref="PathMatcher" /> scoped for cache_data/cache path, expected <see cref="ResourceState" />
        ///  and a delegate that checks if the given path matches the expected pattern
        /// </summary>
        /// <param name="name">Unique name for the matcher to be created</param>
        /// <param name="longPathSupported">true, if OS has long path enabled</param>
        /// <param name="pathConverter">The path converter to convert to relative cache paths</param>
        /// <param name="metadataManager">The metadata manager to read resource state from</param>
        /// <param name="expectedState">The expected resource state for this matcher</param>
        /// <param name="matches">The delegate that checks if the given path matches the expected pattern</param>
        public static PathMatcher CreateCacheMatcher(string name, bool? longPathSupported
            , IPathConverter pathConverter, IMetadataManager metadataManager
            , ResourceState expectedState, Func<string, bool> matches)
        {
            return CreateCacheMatcher(name, longPathSupported, pathConverter, metadataManager, Optional.Of(expectedState), matches);
        }

        /// <summary>
        /// Creates a new <see cref="PathMatcher" /> scoped for cache_data/cache path, optional expected <see cref="ResourceState" />
        ///  and a delegate that checks if the given path matches the expected pattern
        /// </summary>
        /// <param name="name">Unique name for the matcher to be created</param>
        /// <param name="longPathSupported">true, if OS has long path enabled</param>
        /// <param name="pathConverter">The path converter to convert to relative cache paths</param>
        /// <param name="metadataManager">The metadata manager to read resource state from</param>
        /// <param name="expectedState">The optional expected resource state for this matcher</param>
        /// <param name="matches">The delegate that checks if the given path matches the expected pattern</param>
        public static PathMatcher CreateCacheMatcher(string name, bool? longPathSupported
            , IPathConverter pathConverter, IMetadataManager metadataManager
            , Optional<ResourceState> expectedState, Func<string, bool> matches)
        {
            string pathPrefix = "";
            // A null value counts as long paths not supported.
            if (longPathSupported.GetValueOrDefault(false))
            {
                // The prefix is added only to the path handed to ToRelativePath. The cache-root
                // check and matches still see the unprefixed path.
                pathPrefix = @"\\?\";
            }
            return new PathMatcher(name, (path) =>
            {
                // Paths outside cache_data/cache never match, whatever matches would say.
                if (path.StartsWith(Path.Combine(Constants.CACHE_DATA_PATH, "cache")))
                {
                    var relativePath = pathConverter.ToRelativePath(pathPrefix + path);
                    ResourceMetadata metadata;
                    // With no expected state the metadata is not consulted. With one, a path that
                    // has no metadata entry does not match.
                    if (!expectedState.HasValue ||
                        (metadataManager.TryGetValue(relativePath, out metadata) && expectedState.Value == metadata.State))
                    {
                        return matches(path);
                    }
                }

                return false;
            });
        }

    }
}
