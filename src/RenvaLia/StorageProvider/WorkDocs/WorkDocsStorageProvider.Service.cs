using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.WorkDocs;
using Amazon.WorkDocs.Model;
using RenvaLia.Cache.Model;
using RenvaLia.Search;
using RenvaLia.StorageProvider.Exceptions;
using IxbeRex;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.WorkDocs
{
    /// <summary>
    /// The calls of <see cref="WorkDocsStorageProvider"/> to the WorkDocs service.
    /// </summary>
    public partial class WorkDocsStorageProvider
    {
        public UserProfile GetUserProfile()
        {
            User user = log(new GetCurrentUserRequest(), client.GetCurrentUser).User;
            return new UserProfile(user.Id, user.RootFolderId, Constants.MY_DOCUMENTS);
        }

        private LocalFolderMetadata GetFolderMetadata(string folderId, Optional<string> nameOverride)
        {
            FolderMetadata folder = log(new GetFolderRequest { FolderId = folderId }, client.GetFolder).Metadata;
            return ToFolderMetadata(folder, nameOverride.ValueOrDefault(folder.Name));
        }

        public FileMetadata FetchDocumentMetadata(string documentId)
        {
            return ToFileMetadata(log(new GetDocumentRequest { DocumentId = documentId }, client.GetDocument).Metadata);
        }

        /// <returns>the path of the resource on the drive, such as \My Documents\folder\file.txt</returns>
        private string GetPath(string id, Cache.Model.ResourceType type)
        {
            List<ResourcePathComponent> components = type == Cache.Model.ResourceType.FILE
                ? log(new GetDocumentPathRequest { DocumentId = id }, client.GetDocumentPath).Path.Components
                : log(new GetFolderPathRequest { FolderId = id }, client.GetFolderPath).Path.Components;
            if (components.Count > 0 && components[0].Id == MY_DOCUMENTS_FOLDER.Id)
            {
                return string.Concat(components.Select(PathComponentName));
            }
            // Another user's resource: it is reached through the shared folder, below its owner's root
            return Constants.SHARED_WITH_ME_PATH + string.Concat(components.Skip(1).Select(PathComponentName));
        }

        private string ListFolderPageHelper(string folderId, int pageSize, string nextPageToken,
            out List<LocalFolderMetadata> folders, out List<FileMetadata> documents)
        {
            DescribeFolderContentsResponse response = log(new DescribeFolderContentsRequest
            {
                FolderId = folderId, Limit = pageSize, Marker = nextPageToken
            }, client.DescribeFolderContents);
            folders = response.Folders.Select(ToFolderMetadata).ToList();
            documents = response.Documents.Select(ToFileMetadata).ToList();
            return response.Marker;
        }

        private string ListSharedPageHelper(int pageSize, string nextPageToken,
            out List<LocalFolderMetadata> folders, out List<FileMetadata> documents)
        {
            DescribeSharedResourcesResponse response = log(new DescribeSharedResourcesRequest
            {
                Limit = pageSize, Marker = nextPageToken
            }, client.DescribeSharedResources);
            folders = response.Folders.Select(ToFolderMetadata).ToList();
            documents = response.Documents.Select(ToFileMetadata).ToList();
            return response.Marker;
        }

        /// <summary>
        /// Creates the folder; when a folder of that name appeared meanwhile, that folder is the result.
        /// </summary>
        private LocalFolderMetadata CreateFolderHelper(string parentFolderId, string folderName, int attempt)
        {
            try
            {
                return ToFolderMetadata(log(new CreateFolderRequest
                {
                    ParentFolderId = parentFolderId, Name = folderName
                }, client.CreateFolder).Metadata);
            }
            catch (EntityAlreadyExistsException e)
            {
                ListFolder(parentFolderId, out List<LocalFolderMetadata> folders, out List<FileMetadata> documents);
                LocalFolderMetadata existing = folders.FirstOrDefault(f =>
                    string.Equals(f.Name, folderName, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    return existing;
                }
                if (attempt >= MAX_CREATE_RETRIES)
                {
                    throw new CreateFolderFailedException("A document named '" + folderName + "' exists in folder " +
                                                          parentFolderId + ": " + e.Message);
                }
                return CreateFolderHelper(parentFolderId, folderName, attempt + 1);
            }
        }

        private Amazon.WorkDocs.Model.InitiateDocumentVersionUploadResponse InitiateDocumentUpload(string documentName,
            ResourceMetadata metadata, string parentFolderId, string contentType, string lockId, UploadMethodType uploadMethod)
        {
            return log(new InitiateDocumentVersionUploadRequest
            {
                Id = metadata.Id, ParentFolderId = parentFolderId, Name = documentName, ContentType = contentType,
                ContentCreatedTimestamp = metadata.CreatedDate, ContentModifiedTimestamp = metadata.LastUpdatedDate,
                DocumentSizeInBytes = metadata.Size, CheckoutGuid = lockId, UploadMethod = uploadMethod
            }, client.InitiateDocumentVersionUpload);
        }

        private void UpdateDocumentVersion(Amazon.WorkDocs.Model.InitiateDocumentVersionUploadResponse initiateResponse)
        {
            log(new UpdateDocumentVersionRequest
            {
                DocumentId = initiateResponse.Metadata.Id,
                VersionId = initiateResponse.Metadata.LatestVersionMetadata.Id,
                VersionStatus = DocumentStatusType.ACTIVE
            }, client.UpdateDocumentVersion);
        }

        private void AbortDocumentVersionUpload(Amazon.WorkDocs.Model.InitiateDocumentVersionUploadResponse initiateResponse)
        {
            log(new AbortDocumentVersionUploadRequest
            {
                DocumentId = initiateResponse.Metadata.Id,
                VersionId = initiateResponse.Metadata.LatestVersionMetadata.Id
            }, client.AbortDocumentVersionUpload);
        }

        public Stream DownloadDocument(string documentId)
        {
            DocumentMetadata document = log(new GetDocumentRequest { DocumentId = documentId }, client.GetDocument).Metadata;
            DocumentVersionMetadata version = log(new GetDocumentVersionRequest
            {
                DocumentId = documentId, VersionId = document.LatestVersionMetadata.Id, Fields = "SOURCE"
            }, client.GetDocumentVersion).Metadata;
            return GetS3StreamFromPreSignedUrlInstrumented(documentId, version.Source["ORIGINAL"]);
        }

        public void MoveDocument(string documentId, string newParentFolderId, string newName)
        {
            log(new UpdateDocumentRequest
            {
                DocumentId = documentId, ParentFolderId = newParentFolderId, Name = newName
            }, client.UpdateDocument);
        }

        public void MoveFolder(string folderId, string newParentFolderId, string newName)
        {
            log(new UpdateFolderRequest
            {
                FolderId = folderId, ParentFolderId = newParentFolderId, Name = newName
            }, client.UpdateFolder);
        }

        public void DeleteDocument(string documentId, bool recycle)
        {
            log(new DeleteDocumentRequest { DocumentId = documentId, Recycle = recycle }, client.DeleteDocument);
        }

        public void DeleteFolder(string folderId, bool recycle)
        {
            log(new DeleteFolderRequest { FolderId = folderId, Recycle = recycle }, client.DeleteFolder);
        }

        public ResourceLock Lock(string documentId)
        {
            CheckoutInfoType checkout = log(new CheckoutDocumentRequest { DocumentId = documentId },
                client.CheckoutDocument).CheckoutInfo;
            return new ResourceLock(checkout.CheckoutGuid, checkout.CheckoutUserId);
        }

        public void Unlock(string documentId)
        {
            log(new CheckinDocumentRequest { DocumentId = documentId }, client.CheckinDocument);
        }

        private ListFavoritesResponse ListFavorites(string marker)
        {
            return log(new ListFavoritesRequest { Marker = marker }, client.ListFavorites);
        }

        public FavoriteResource CreateFavorite(string resourceId, Cache.Model.ResourceType type)
        {
            log(new CreateFavoriteRequest
            {
                EntityId = resourceId,
                EntityType = type == Cache.Model.ResourceType.FILE ? EntityType.DOCUMENT : EntityType.FOLDER
            }, client.CreateFavorite);
            return ToFavorite(resourceId, type);
        }

        public void DeleteFavorite(string resourceId, Cache.Model.ResourceType type)
        {
            log(new DeleteFavoriteRequest { EntityId = resourceId }, client.DeleteFavorite);
        }

        private SearchResourcesResponse SearchResources(string query, Amazon.WorkDocs.ResourceType[] resourceTypes,
            string marker, LocationFilter locationFilter)
        {
            SearchResourcesRequest request = new SearchResourcesRequest
            {
                QueryText = query, ResourceTypes = resourceTypes.ToList(), Marker = marker
            };
            if (locationFilter == LocationFilter.MY_FILES)
            {
                request.AncestorIds.Add(MY_DOCUMENTS_FOLDER.Id);
            }
            return log(request, client.SearchResources);
        }

        private List<Principal> DescribeResourcePermissions(string resourceId)
        {
            List<Principal> principals = new List<Principal>();
            GetAllPages(marker =>
            {
                DescribeResourcePermissionsResponse response = log(new DescribeResourcePermissionsRequest
                {
                    ResourceId = resourceId, Marker = marker
                }, client.DescribeResourcePermissions);
                principals.AddRange(response.Principals);
                return response.Marker;
            });
            return principals;
        }

        public void CreateCustomMetadata(string resourceId, Dictionary<string, string> metadata)
        {
            log(new CreateCustomMetadataRequest { ResourceId = resourceId, CustomMetadata = metadata },
                client.CreateCustomMetadata);
        }
    }
}
