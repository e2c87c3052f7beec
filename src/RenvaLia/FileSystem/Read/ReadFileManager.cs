using EvmeLor;
using IxbeRex;
using IxbeRex.Metrics;
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FileSystem.Read
{
    public class ReadFileManager
    {
        private readonly IPathConverter pathConverter;
        private readonly IAsyncFetchFolderManager fetchFolderManager;
        private readonly IFeatureManager featureManager;

        public ReadFileManager(IPathConverter pathConverter, IAsyncFetchFolderManager fetchFolderManager, IFeatureManager featureManager)
        {
            this.pathConverter = pathConverter;
            this.fetchFolderManager = fetchFolderManager;
            this.featureManager = featureManager;
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ReadFileManager));

        // isFile can be null, if caller cannot determine whether the current path is a file or folder path.
        public bool FetchParentFolderIfNecessary(string path, bool? isFile, List<string> fileNamesToSkip, MetricsReport metricsReport, bool checkFileOrFolderPresence = true)
        {
            using (Profiler.Measure("path", path,
                "isFile", isFile.HasValue ? isFile.GetValueOrDefault().ToString() : "NULL",
                "fileNamesToSkip", fileNamesToSkip?.Count ?? 0))
            {
                bool fetchAttempted = false;
                bool skipResult = path == Constants.ROOT_RELATIVE_PATH;
                skipResult |= fileNamesToSkip.Any(p =>
                    /*
                    for paths relative=private_dir/file_name abc/desktop.ini existing in private_dir, relative path to check= 
                    $Recycle.Bin/desktop.ini.
                    For these paths, we want to skip the check given we don't want to fetch meta of all folders of remote drive 
                    and also deleted folder meta is not fetchable.
                    
                    */
                    path.EndsWith(p, System.StringComparison.OrdinalIgnoreCase));

                if (!skipResult && checkFileOrFolderPresence)
                {
                    string fullPath = pathConverter.ToFullPath(path);

                    // Assuming this is a directory
                    skipResult |= !isFile.GetValueOrDefault(true) && Directory.Exists(fullPath);

                    // Or a file which we already have locally
                    skipResult |= isFile.GetValueOrDefault(false) && File.Exists(fullPath);
                }

                if (!skipResult)
                {
                    string parentPath = Path.GetDirectoryName(path);

                    // In cases when path is a shortname for a regular file
                    skipResult |= File.Exists(pathConverter.ToFullPath(parentPath));

                    if (!skipResult)
                    {
                        using (Profiler.Measure("parentPath", parentPath, metricName: "fetchFolderManager.FetchFolder"))
                        {
                            if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.UseAsyncFetchFolder))
                            {
                                fetchAttempted = fetchFolderManager.AsyncFetchFolder(parentPath, metricsReport, true).IsCompleted;
                            }
                            else
                            {
                                fetchFolderManager.FetchFolder(parentPath, metricsReport, false);
                                fetchAttempted = true;
                            }
                        }
                    }
                }

                return fetchAttempted;
            }
        }
    }
}
