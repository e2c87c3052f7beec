using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxbeRex;
using IxbeRex.Metrics;
using log4net;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;

namespace RenvaLia.SelectiveSync
{
    public class SelectiveSyncManager : ISelectiveSyncManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SelectiveSyncManager));

        private readonly IStorageProvider storageProvider;
        private readonly IFavoriteDataManager favoriteDataManager;
        private readonly IPathConverter pathConverter;
        private readonly IMetricsReporter metricsReporter;

        public SelectiveSyncManager(IStorageProvider storageProvider, IFavoriteDataManager favoriteDataManager,
            IPathConverter pathConverter, IMetricsReporter metricsReporter)
        {
            this.storageProvider = storageProvider;
            this.favoriteDataManager = favoriteDataManager;
            this.pathConverter = pathConverter;
            this.metricsReporter = metricsReporter;
        }

        public List<OfflineSelectionFolder> ListFolders()
        {
            storageProvider.ListFolder(storageProvider.GetRootFolderMetadata().Id, out List<LocalFolderMetadata> rootFolders, out _);
            LocalFolderMetadata myDocuments = rootFolders.First(folder => folder.Name == Constants.MY_DOCUMENTS);
            storageProvider.ListFolder(myDocuments.Id, out List<LocalFolderMetadata> folders, out _);
            return folders.Select(folder => new OfflineSelectionFolder(folder.Id, folder.Name,
                    pathConverter.ToMountDrivePath(Path.Combine(Constants.MY_DOCUMENTS_PATH, folder.Name)),
                    favoriteDataManager.IsFavorite(folder.Id)))
                .ToList();
        }

        public void SetOffline(OfflineSelectionFolder folder, bool offline)
        {
            LOG.Info($"Keeping folder '{folder.DrivePath}' offline: {offline}");
            if (offline)
            {
                favoriteDataManager.CreateFavorite(folder.Id, ResourceType.FOLDER);
            }
            else
            {
                favoriteDataManager.DeleteFavorite(folder.Id, ResourceType.FOLDER);
            }
            metricsReporter.RecordCount("SelectiveSync", offline ? "SetOffline" : "UnsetOffline", 1);
        }
    }
}
