using Amazon.WorkDocs.Model;

namespace RenvaLia.StorageProvider.WorkDocs
{
    /// <summary>
    /// The WorkDocs service: the SDK's calls that the drive makes, and the log upload.
    /// </summary>
    public interface IPelriLio
    {
        InitiateLogUploadResponse InitiateLogUpload();

        GetCurrentUserResponse GetCurrentUser(GetCurrentUserRequest request);
        GetFolderResponse GetFolder(GetFolderRequest request);
        GetDocumentResponse GetDocument(GetDocumentRequest request);
        GetDocumentVersionResponse GetDocumentVersion(GetDocumentVersionRequest request);
        GetDocumentPathResponse GetDocumentPath(GetDocumentPathRequest request);
        GetFolderPathResponse GetFolderPath(GetFolderPathRequest request);
        DescribeFolderContentsResponse DescribeFolderContents(DescribeFolderContentsRequest request);
        DescribeSharedResourcesResponse DescribeSharedResources(DescribeSharedResourcesRequest request);
        CreateFolderResponse CreateFolder(CreateFolderRequest request);
        InitiateDocumentVersionUploadResponse InitiateDocumentVersionUpload(InitiateDocumentVersionUploadRequest request);
        UpdateDocumentVersionResponse UpdateDocumentVersion(UpdateDocumentVersionRequest request);
        AbortDocumentVersionUploadResponse AbortDocumentVersionUpload(AbortDocumentVersionUploadRequest request);
        UpdateDocumentResponse UpdateDocument(UpdateDocumentRequest request);
        UpdateFolderResponse UpdateFolder(UpdateFolderRequest request);
        DeleteDocumentResponse DeleteDocument(DeleteDocumentRequest request);
        DeleteFolderResponse DeleteFolder(DeleteFolderRequest request);
        CheckoutDocumentResponse CheckoutDocument(CheckoutDocumentRequest request);
        CheckinDocumentResponse CheckinDocument(CheckinDocumentRequest request);
        ListFavoritesResponse ListFavorites(ListFavoritesRequest request);
        CreateFavoriteResponse CreateFavorite(CreateFavoriteRequest request);
        DeleteFavoriteResponse DeleteFavorite(DeleteFavoriteRequest request);
        SearchResourcesResponse SearchResources(SearchResourcesRequest request);
        DescribeResourcePermissionsResponse DescribeResourcePermissions(DescribeResourcePermissionsRequest request);
        CreateCustomMetadataResponse CreateCustomMetadata(CreateCustomMetadataRequest request);
    }
}
