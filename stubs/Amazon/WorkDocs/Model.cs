// Replacement of the Amazon WorkDocs SDK's model (the SDK is not used; see README, stubs/): the requests,
// responses and resource descriptions that the project's calls use.
using System;
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.WorkDocs
{
    public enum ResourceStateType { ACTIVE, RECYCLED }
    public enum ResourceType { FOLDER, DOCUMENT }
    public enum EntityType { FOLDER, DOCUMENT }
    public enum UploadMethodType { PUT, MULTIPART }
    public enum DocumentStatusType { INITIALIZED, ACTIVE }
    public enum RoleType { VIEWER, CONTRIBUTOR, OWNER, COOWNER }
    public enum PrincipalType { USER, GROUP, ORGANIZATION }
    public enum ClaimType { NONE, CALLER }
}

namespace Amazon.WorkDocs.Model
{
    public class User
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string RootFolderId { get; set; }
    }

    public class FolderMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CreatorId { get; set; }
        public string ParentFolderId { get; set; }
        /// <summary>ISO 8601 times, as the service writes them.</summary>
        public string Created { get; set; }
        public string Modified { get; set; }
        public ResourceStateType ResourceState { get; set; }
        public string Signature { get; set; }
        public long LatestVersionSize { get; set; }
    }

    public class CheckoutInfoType
    {
        public string CheckoutGuid { get; set; }
        public string CheckoutUserId { get; set; }
    }

    public class DocumentVersionMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public long Size { get; set; }
        public string Signature { get; set; }
        public string Md5 { get; set; }
        public DocumentStatusType Status { get; set; }
        public string Modified { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public DateTime ModifiedTimestamp { get; set; }
        public DateTime ContentCreatedTimestamp { get; set; }
        public DateTime ContentModifiedTimestamp { get; set; }
        public string CreatorId { get; set; }
        /// <summary>Download URLs by source kind ("ORIGINAL"), filled when asked for with Fields "SOURCE".</summary>
        public Dictionary<string, string> Source { get; set; }
    }

    public class DocumentMetadata
    {
        public string Id { get; set; }
        public string CreatorId { get; set; }
        public string ParentFolderId { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public DateTime ModifiedTimestamp { get; set; }
        public ResourceStateType ResourceState { get; set; }
        public DocumentVersionMetadata LatestVersionMetadata { get; set; }
        public DocumentVersionMetadata VersionMetadata { get; set; }
        public User Owner { get; set; }
        public CheckoutInfoType CheckoutInfo { get; set; }
    }

    public class ResourcePathComponent
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ResourcePath
    {
        public List<ResourcePathComponent> Components { get; set; } = new List<ResourcePathComponent>();
    }

    public class Credentials
    {
        public string AccessKeyId { get; set; }
        public string SecretKey { get; set; }
        public string SessionToken { get; set; }
    }

    /// <summary>
    /// Where the content of a new version goes: a URL to PUT it to, or (multipart) an S3 object and the
    /// credentials to write it with.
    /// </summary>
    public class UploadMetadata
    {
        public string UploadUrl { get; set; }
        public Dictionary<string, string> SignedHeaders { get; set; } = new Dictionary<string, string>();
        public string BucketName { get; set; }
        public string Key { get; set; }
        public Credentials Credentials { get; set; }
    }

    public class Favorite
    {
        public string EntityId { get; set; }
        public EntityType EntityType { get; set; }
    }

    public class PermissionInfo
    {
        public RoleType Role { get; set; }
    }

    public class Principal
    {
        public string Id { get; set; }
        public PrincipalType Type { get; set; }
        public ClaimType ClaimOf { get; set; }
        public List<PermissionInfo> Roles { get; set; } = new List<PermissionInfo>();
    }

    public class ResponseItem
    {
        public ResourceType ResourceType { get; set; }
        public DocumentMetadata DocumentMetadata { get; set; }
        public FolderMetadata FolderMetadata { get; set; }
        public bool IsRootFolder { get; set; }
    }

    public class GetCurrentUserRequest : AmazonWebServiceRequest { }
    public class GetCurrentUserResponse : AmazonWebServiceResponse { public User User { get; set; } }

    public class GetFolderRequest : AmazonWebServiceRequest { public string FolderId { get; set; } }
    public class GetFolderResponse : AmazonWebServiceResponse { public FolderMetadata Metadata { get; set; } }

    public class GetDocumentRequest : AmazonWebServiceRequest { public string DocumentId { get; set; } }
    public class GetDocumentResponse : AmazonWebServiceResponse { public DocumentMetadata Metadata { get; set; } }

    public class GetDocumentVersionRequest : AmazonWebServiceRequest
    {
        public string DocumentId { get; set; }
        public string VersionId { get; set; }
        public string Fields { get; set; }
    }
    public class GetDocumentVersionResponse : AmazonWebServiceResponse { public DocumentVersionMetadata Metadata { get; set; } }

    public class GetDocumentPathRequest : AmazonWebServiceRequest { public string DocumentId { get; set; } }
    public class GetDocumentPathResponse : AmazonWebServiceResponse { public ResourcePath Path { get; set; } }

    public class GetFolderPathRequest : AmazonWebServiceRequest { public string FolderId { get; set; } }
    public class GetFolderPathResponse : AmazonWebServiceResponse { public ResourcePath Path { get; set; } }

    public class DescribeFolderContentsRequest : AmazonWebServiceRequest
    {
        public string FolderId { get; set; }
        public int Limit { get; set; }
        public string Marker { get; set; }
    }
    public class DescribeFolderContentsResponse : AmazonWebServiceResponse
    {
        public List<FolderMetadata> Folders { get; set; } = new List<FolderMetadata>();
        public List<DocumentMetadata> Documents { get; set; } = new List<DocumentMetadata>();
        public string Marker { get; set; }
    }

    public class DescribeSharedResourcesRequest : AmazonWebServiceRequest
    {
        public int Limit { get; set; }
        public string Marker { get; set; }
    }
    public class DescribeSharedResourcesResponse : DescribeFolderContentsResponse { }

    public class CreateFolderRequest : AmazonWebServiceRequest
    {
        public string ParentFolderId { get; set; }
        public string Name { get; set; }
    }
    public class CreateFolderResponse : AmazonWebServiceResponse { public FolderMetadata Metadata { get; set; } }

    public class InitiateDocumentVersionUploadRequest : AmazonWebServiceRequest
    {
        /// <summary>The document that gets a new version; null for a new document.</summary>
        public string Id { get; set; }
        public string ParentFolderId { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public DateTime ContentCreatedTimestamp { get; set; }
        public DateTime ContentModifiedTimestamp { get; set; }
        public long DocumentSizeInBytes { get; set; }
        /// <summary>The checkout the new version is made under, if the document is checked out.</summary>
        public string CheckoutGuid { get; set; }
        public UploadMethodType UploadMethod { get; set; }
    }
    public class InitiateDocumentVersionUploadResponse : AmazonWebServiceResponse
    {
        public DocumentMetadata Metadata { get; set; }
        public UploadMetadata UploadMetadata { get; set; }
    }

    public class UpdateDocumentVersionRequest : AmazonWebServiceRequest
    {
        public string DocumentId { get; set; }
        public string VersionId { get; set; }
        public DocumentStatusType VersionStatus { get; set; }
    }
    public class UpdateDocumentVersionResponse : AmazonWebServiceResponse { }

    public class AbortDocumentVersionUploadRequest : AmazonWebServiceRequest
    {
        public string DocumentId { get; set; }
        public string VersionId { get; set; }
    }
    public class AbortDocumentVersionUploadResponse : AmazonWebServiceResponse { }

    public class UpdateDocumentRequest : AmazonWebServiceRequest
    {
        public string DocumentId { get; set; }
        public string Name { get; set; }
        public string ParentFolderId { get; set; }
    }
    public class UpdateDocumentResponse : AmazonWebServiceResponse { }

    public class UpdateFolderRequest : AmazonWebServiceRequest
    {
        public string FolderId { get; set; }
        public string Name { get; set; }
        public string ParentFolderId { get; set; }
    }
    public class UpdateFolderResponse : AmazonWebServiceResponse { }

    public class DeleteDocumentRequest : AmazonWebServiceRequest
    {
        public string DocumentId { get; set; }
        /// <summary>Whether the document goes to the recycle bin rather than being deleted for good.</summary>
        public bool Recycle { get; set; }
    }
    public class DeleteDocumentResponse : AmazonWebServiceResponse { }

    public class DeleteFolderRequest : AmazonWebServiceRequest
    {
        public string FolderId { get; set; }
        public bool Recycle { get; set; }
    }
    public class DeleteFolderResponse : AmazonWebServiceResponse { }

    public class CheckoutDocumentRequest : AmazonWebServiceRequest { public string DocumentId { get; set; } }
    public class CheckoutDocumentResponse : AmazonWebServiceResponse { public CheckoutInfoType CheckoutInfo { get; set; } }

    public class CheckinDocumentRequest : AmazonWebServiceRequest { public string DocumentId { get; set; } }
    public class CheckinDocumentResponse : AmazonWebServiceResponse { }

    public class ListFavoritesRequest : AmazonWebServiceRequest { public string Marker { get; set; } }
    public class ListFavoritesResponse : AmazonWebServiceResponse
    {
        public List<Favorite> Folders { get; set; } = new List<Favorite>();
        public List<Favorite> Documents { get; set; } = new List<Favorite>();
        public string Marker { get; set; }
    }

    public class CreateFavoriteRequest : AmazonWebServiceRequest
    {
        public string EntityId { get; set; }
        public EntityType EntityType { get; set; }
    }
    public class CreateFavoriteResponse : AmazonWebServiceResponse { }

    public class DeleteFavoriteRequest : AmazonWebServiceRequest { public string EntityId { get; set; } }
    public class DeleteFavoriteResponse : AmazonWebServiceResponse { }

    public class SearchResourcesRequest : AmazonWebServiceRequest
    {
        public string QueryText { get; set; }
        public List<ResourceType> ResourceTypes { get; set; } = new List<ResourceType>();
        /// <summary>Only resources under these folders, when given.</summary>
        public List<string> AncestorIds { get; set; } = new List<string>();
        public int Limit { get; set; }
        public string Marker { get; set; }
    }
    public class SearchResourcesResponse : AmazonWebServiceResponse
    {
        public List<ResponseItem> Items { get; set; } = new List<ResponseItem>();
        public string Marker { get; set; }
    }

    public class DescribeResourcePermissionsRequest : AmazonWebServiceRequest
    {
        public string ResourceId { get; set; }
        public string Marker { get; set; }
    }
    public class DescribeResourcePermissionsResponse : AmazonWebServiceResponse
    {
        public List<Principal> Principals { get; set; } = new List<Principal>();
        public string Marker { get; set; }
    }

    public class CreateCustomMetadataRequest : AmazonWebServiceRequest
    {
        public string ResourceId { get; set; }
        public string VersionId { get; set; }
        public Dictionary<string, string> CustomMetadata { get; set; }
    }
    public class CreateCustomMetadataResponse : AmazonWebServiceResponse { }
}

namespace Amazon.WorkDocs.Model
{
    /// <summary>The log upload's request: a call outside the public SDK.</summary>
    public class InitiateLogUploadRequest
    {
        public string AuthenticationToken { get; set; }
    }

    /// <summary>The folder that takes the logs and the credentials to upload them with.</summary>
    public class InitiateLogUploadResponse : AmazonWebServiceResponse
    {
        public string ParentFolderId { get; set; }
        public Credentials Credentials { get; set; }
    }
}
