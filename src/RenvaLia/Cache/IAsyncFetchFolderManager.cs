using System.Linq;
using System.Threading.Tasks;

using RenvaLia.Cache.Model;

using IxbeRex.Cache;
using IxbeRex.Metrics;

using log4net;
using log4net.ObjectRenderer;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Fetches the folder from service and syncs the metadata of all the folders and documents for this folder to local cache ourselves
    /// unless the folder was fetched recently
    /// </summary>
    public interface IAsyncFetchFolderManager : IFetchFolderManager
    {
        Task AsyncFetchFolder(string relativePath, MetricsReport metricsReport, bool useSyncFetchForPlaceholder);
    }
}
