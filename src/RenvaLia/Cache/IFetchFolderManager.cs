using System.Linq;

using RenvaLia.Cache.Exceptions;
using RenvaLia.Cache.Model;
using RenvaLia.Util;

using IxbeRex.Cache;
using IxbeRex.Metrics;
using IxbeRex.Util;

using log4net;

namespace RenvaLia.Cache
{
    public interface IFetchFolderManager
    {
        /// <summary>
        /// Fetches the folder from service and syncs the metadata of all the folders and documents for this folder to local cache ourselves
        /// unless the folder was fetched recently
        /// </summary>
        Optional<Folder> FetchFolder(string relativePath, MetricsReport metricsReport, bool forceFetch = false);
    }
}
