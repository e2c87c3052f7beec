using System.Collections.Generic;
using System.IO;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.Search;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// The cloud service that holds the drive's documents and folders.
    /// </summary>
    public interface IStorageProvider
    {
        IFeatureManager FeatureManager { get; set; }

        Optional<ISearchProvider> SearchProvider { get; }

        /// <returns>the signed-in user's id, empty when the provider is not bound to a user</returns>
        Optional<string> GetUserId();

        UserProfile GetUserProfile();

        /// <returns>the folder that holds every other resource of the drive</returns>
        LocalFolderMetadata GetRootFolderMetadata();

        LocalFolderMetadata FetchFolderMetadata(string folderId);

        FileMetadata FetchDocumentMetadata(string documentId);

        void ListFolder(string folderId, out List<LocalFolderMetadata> folders, out List<FileMetadata> documents);

        /// <returns>the token of the next page, null after the last page</returns>
        string ListFolderPage(string folderId, int pageSize, string nextPageToken,
            out List<LocalFolderMetadata> folders, out List<FileMetadata> documents);

        LocalFolderMetadata CreateFolder(string parentFolderId, string folderName);

        /// <summary>
        /// Uploads a new document.
        /// </summary>
        FileMetadata CreateDocument(ResourceMetadata metadata, string parentFolderId, string documentName,
            FileStream inputStream, string fileFullPath);

        /// <summary>
        /// Uploads a new version of the document <paramref name="metadata"/> names.
        /// </summary>
        FileMetadata UploadDocument(ResourceMetadata metadata, string parentFolderId, string documentName,
            FileStream inputStream, string fileFullPath, Optional<ResourceLock> lockData);

        /// <returns>the content of the document's latest version</returns>
        Stream DownloadDocument(string documentId);

        void MoveDocument(string documentId, string newParentFolderId, string newName);

        void MoveFolder(string folderId, string newParentFolderId, string newName);

        /// <param name="documentId">the document's id on the service</param>
        /// <param name="recycle">whether the document goes to the recycle bin rather than being deleted for good</param>
        void DeleteDocument(string documentId, bool recycle);

        /// <param name="folderId">the folder's id on the service</param>
        /// <param name="recycle">whether the folder goes to the recycle bin rather than being deleted for good</param>
        void DeleteFolder(string folderId, bool recycle);

        ResourceLock Lock(string documentId);

        void Unlock(string documentId);

        List<FavoriteResource> ListFavorites();

        FavoriteResource CreateFavorite(string resourceId, ResourceType type);

        void DeleteFavorite(string resourceId, ResourceType type);

        void CreateCustomMetadata(string resourceId, Dictionary<string, string> metadata);
    }
}
