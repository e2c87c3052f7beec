// Replacement of the Amazon WorkDocs SDK's client (the SDK is not used; see README, stubs/): each call does the
// service's work on the records in the store folder, for the user whose access token the request carries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Amazon.Runtime;
using Amazon.WorkDocs.Model;

namespace Amazon.Runtime
{
    public class RequestEventArgs : EventArgs
    {
    }

    public class WebServiceRequestEventArgs : RequestEventArgs
    {
        public IDictionary<string, string> Headers { get; }
        public AmazonWebServiceRequest Request { get; }

        public WebServiceRequestEventArgs(IDictionary<string, string> headers, AmazonWebServiceRequest request)
        {
            Headers = headers;
            Request = request;
        }
    }

    public class ExceptionEventArgs : EventArgs
    {
    }

    public class WebServiceExceptionEventArgs : ExceptionEventArgs
    {
        public Exception Exception { get; }

        public WebServiceExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    public delegate void RequestEventHandler(object sender, RequestEventArgs e);

    public delegate void ExceptionEventHandler(object sender, ExceptionEventArgs e);
}

namespace Amazon.WorkDocs
{
    public class PelriLioConfig
    {
        private string _userAgent = "aws-sdk-dotnet-stub";

        public string UserAgent => _userAgent;
        public string AuthenticationServiceName { get; set; }
        public string ServiceURL { get; set; }
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? ReadWriteTimeout { get; set; }
    }

    public class PelriLioClient : IDisposable
    {
        private const string ISO_FORMAT = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        private readonly BELLATIACredentials credentials;

        public PelriLioConfig Config { get; }

        public event RequestEventHandler BeforeRequestEvent;

        public event ExceptionEventHandler ExceptionEvent;

        public PelriLioClient(BELLATIACredentials credentials, PelriLioConfig config)
        {
            this.credentials = credentials;
            Config = config;
        }

        public void Dispose()
        {
        }

        public GetCurrentUserResponse GetCurrentUser(GetCurrentUserRequest request)
        {
            return Invoke(request, (data, caller) => new GetCurrentUserResponse { User = ToUser(data, caller) });
        }

        public GetFolderResponse GetFolder(GetFolderRequest request)
        {
            return Invoke(request, (data, caller) => new GetFolderResponse { Metadata = ToFolder(Folder(data, request.FolderId)) });
        }

        public GetDocumentResponse GetDocument(GetDocumentRequest request)
        {
            return Invoke(request, (data, caller) =>
                new GetDocumentResponse { Metadata = ToDocument(data, Document(data, request.DocumentId)) });
        }

        public GetDocumentVersionResponse GetDocumentVersion(GetDocumentVersionRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                VersionRecord version = document.Versions.FirstOrDefault(v => v.Id == request.VersionId) ??
                    throw Fail<EntityNotExistsException>("No version " + request.VersionId, HttpStatusCode.NotFound);
                DocumentVersionMetadata metadata = ToVersion(document, version);
                if (request.Fields == "SOURCE")
                {
                    metadata.Source = new Dictionary<string, string>
                    {
                        { "ORIGINAL", ServiceStandIn.ContentUrl(version.BucketName, version.Key) }
                    };
                }
                return new GetDocumentVersionResponse { Metadata = metadata };
            });
        }

        public GetDocumentPathResponse GetDocumentPath(GetDocumentPathRequest request)
        {
            return Invoke(request, (data, caller) =>
                new GetDocumentPathResponse { Path = PathOf(data, Document(data, request.DocumentId)) });
        }

        public GetFolderPathResponse GetFolderPath(GetFolderPathRequest request)
        {
            return Invoke(request, (data, caller) =>
                new GetFolderPathResponse { Path = PathOf(data, Folder(data, request.FolderId)) });
        }

        public DescribeFolderContentsResponse DescribeFolderContents(DescribeFolderContentsRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                FolderRecord folder = Folder(data, request.FolderId);
                if (folder.State != ResourceStateType.ACTIVE)
                {
                    throw Fail<ProhibitedStateException>("Folder " + folder.Id + " is recycled", HttpStatusCode.Conflict);
                }
                List<object> children = data.Folders.Values.Where(f => f.ParentFolderId == folder.Id && f.State == ResourceStateType.ACTIVE)
                    .OrderBy(f => f.Name, StringComparer.Ordinal).Cast<object>()
                    .Concat(data.Documents.Values.Where(d => d.ParentFolderId == folder.Id && IsListed(d))
                        .OrderBy(d => d.Name, StringComparer.Ordinal))
                    .ToList();
                DescribeFolderContentsResponse response = new DescribeFolderContentsResponse();
                response.Marker = Page(children, request.Limit, request.Marker, child =>
                {
                    if (child is FolderRecord f)
                    {
                        response.Folders.Add(ToFolder(f));
                    }
                    else
                    {
                        response.Documents.Add(ToDocument(data, (DocumentRecord)child));
                    }
                });
                return response;
            });
        }

        /// <summary>
        /// Resources other users shared with the caller. Nothing in this replacement shares a resource.
        /// </summary>
        public DescribeSharedResourcesResponse DescribeSharedResources(DescribeSharedResourcesRequest request)
        {
            return Invoke(request, (data, caller) => new DescribeSharedResourcesResponse());
        }

        public CreateFolderResponse CreateFolder(CreateFolderRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                FolderRecord parent = Folder(data, request.ParentFolderId);
                EnsureNameFree(data, parent.Id, request.Name, null);
                FolderRecord folder = new FolderRecord
                {
                    Id = WorkDocsData.NewId(), Name = request.Name, ParentFolderId = parent.Id, OwnerId = caller,
                    Created = DateTime.UtcNow, Modified = DateTime.UtcNow, Signature = WorkDocsData.NewId()
                };
                data.Folders[folder.Id] = folder;
                Touch(data, parent.Id);
                return new CreateFolderResponse { Metadata = ToFolder(folder) };
            });
        }

        public InitiateDocumentVersionUploadResponse InitiateDocumentVersionUpload(InitiateDocumentVersionUploadRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document;
                if (request.Id == null)
                {
                    Folder(data, request.ParentFolderId);
                    EnsureNameFree(data, request.ParentFolderId, request.Name, null);
                    document = new DocumentRecord
                    {
                        Id = WorkDocsData.NewId(), Name = request.Name, ParentFolderId = request.ParentFolderId,
                        OwnerId = caller, Created = DateTime.UtcNow, Modified = DateTime.UtcNow
                    };
                    data.Documents[document.Id] = document;
                }
                else
                {
                    document = Document(data, request.Id);
                    EnsureCheckout(document, caller, request.CheckoutGuid);
                }
                VersionRecord version = new VersionRecord
                {
                    Id = WorkDocsData.NewId(), Name = request.Name ?? document.Name, ContentType = request.ContentType,
                    Status = DocumentStatusType.INITIALIZED, Created = DateTime.UtcNow,
                    ContentCreated = request.ContentCreatedTimestamp, ContentModified = request.ContentModifiedTimestamp,
                    CreatorId = caller, BucketName = WorkDocsData.CONTENT_BUCKET
                };
                version.Key = document.Id + "/" + version.Id;
                document.Versions.Add(version);

                UploadMetadata upload = new UploadMetadata();
                if (request.UploadMethod == UploadMethodType.MULTIPART)
                {
                    upload.BucketName = version.BucketName;
                    upload.Key = version.Key;
                    upload.Credentials = new Credentials
                    {
                        AccessKeyId = data.NewSession(caller, TimeSpan.FromHours(1)),
                        SecretKey = WorkDocsData.NewId(), SessionToken = WorkDocsData.NewId()
                    };
                }
                else
                {
                    upload.UploadUrl = ServiceStandIn.ContentUrl(version.BucketName, version.Key);
                    upload.SignedHeaders["Content-Type"] = request.ContentType;
                }
                DocumentMetadata metadata = ToDocument(data, document);
                metadata.LatestVersionMetadata = ToVersion(document, version);
                return new InitiateDocumentVersionUploadResponse { Metadata = metadata, UploadMetadata = upload };
            });
        }

        public UpdateDocumentVersionResponse UpdateDocumentVersion(UpdateDocumentVersionRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                VersionRecord version = Version(document, request.VersionId);
                string content = StubStore.S3ObjectPath(version.BucketName, version.Key);
                if (version.Status != DocumentStatusType.INITIALIZED || !File.Exists(content))
                {
                    throw Fail<ProhibitedStateException>("Version " + version.Id + " has no uploaded content", HttpStatusCode.Conflict);
                }
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(content))
                {
                    version.Md5 = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    version.Size = stream.Length;
                }
                version.Status = request.VersionStatus;
                document.Name = version.Name;
                document.Modified = DateTime.UtcNow;
                Touch(data, document.ParentFolderId);
                return new UpdateDocumentVersionResponse();
            });
        }

        public AbortDocumentVersionUploadResponse AbortDocumentVersionUpload(AbortDocumentVersionUploadRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                VersionRecord version = Version(document, request.VersionId);
                document.Versions.Remove(version);
                File.Delete(StubStore.S3ObjectPath(version.BucketName, version.Key));
                if (document.Versions.Count == 0)
                {
                    data.Documents.Remove(document.Id);
                }
                return new AbortDocumentVersionUploadResponse();
            });
        }

        public UpdateDocumentResponse UpdateDocument(UpdateDocumentRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                if (document.Checkout != null && document.Checkout.CheckoutUserId != caller)
                {
                    throw Fail<ResourceAlreadyCheckedOutException>("Document is checked out by another user", HttpStatusCode.Conflict);
                }
                Move(data, document, request.Name, request.ParentFolderId);
                return new UpdateDocumentResponse();
            });
        }

        public UpdateFolderResponse UpdateFolder(UpdateFolderRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                FolderRecord folder = Folder(data, request.FolderId);
                for (string id = request.ParentFolderId; id != null; id = Folder(data, id).ParentFolderId)
                {
                    if (id == folder.Id)
                    {
                        throw Fail<InvalidArgumentException>("A folder can't move into itself", HttpStatusCode.BadRequest);
                    }
                }
                Move(data, folder, request.Name, request.ParentFolderId);
                return new UpdateFolderResponse();
            });
        }

        public DeleteDocumentResponse DeleteDocument(DeleteDocumentRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                if (document.Checkout != null && document.Checkout.CheckoutUserId != caller)
                {
                    throw Fail<ResourceAlreadyCheckedOutException>("Document is checked out by another user", HttpStatusCode.Conflict);
                }
                Delete(data, document, request.Recycle);
                return new DeleteDocumentResponse();
            });
        }

        public DeleteFolderResponse DeleteFolder(DeleteFolderRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                FolderRecord folder = Folder(data, request.FolderId);
                if (folder.ParentFolderId == null)
                {
                    throw Fail<ProhibitedStateException>("A root folder can't be deleted", HttpStatusCode.Conflict);
                }
                Delete(data, folder, request.Recycle);
                return new DeleteFolderResponse();
            });
        }

        public CheckoutDocumentResponse CheckoutDocument(CheckoutDocumentRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                if (document.Checkout == null)
                {
                    document.Checkout = new CheckoutInfoType { CheckoutGuid = WorkDocsData.NewId(), CheckoutUserId = caller };
                }
                else if (document.Checkout.CheckoutUserId != caller)
                {
                    throw Fail<ResourceAlreadyCheckedOutException>("Document is checked out by another user", HttpStatusCode.Conflict);
                }
                return new CheckoutDocumentResponse { CheckoutInfo = document.Checkout };
            });
        }

        public CheckinDocumentResponse CheckinDocument(CheckinDocumentRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                DocumentRecord document = Document(data, request.DocumentId);
                if (document.Checkout != null && document.Checkout.CheckoutUserId != caller)
                {
                    throw Fail<ResourceAlreadyCheckedOutException>("Document is checked out by another user", HttpStatusCode.Conflict);
                }
                document.Checkout = null;
                return new CheckinDocumentResponse();
            });
        }

        public ListFavoritesResponse ListFavorites(ListFavoritesRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                ListFavoritesResponse response = new ListFavoritesResponse();
                foreach (KeyValuePair<string, EntityType> favorite in Favorites(data, caller))
                {
                    (favorite.Value == EntityType.FOLDER ? response.Folders : response.Documents)
                        .Add(new Favorite { EntityId = favorite.Key, EntityType = favorite.Value });
                }
                return response;
            });
        }

        public CreateFavoriteResponse CreateFavorite(CreateFavoriteRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                Resource(data, request.EntityId);
                Favorites(data, caller)[request.EntityId] = request.EntityType;
                return new CreateFavoriteResponse();
            });
        }

        public DeleteFavoriteResponse DeleteFavorite(DeleteFavoriteRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                if (!Favorites(data, caller).Remove(request.EntityId))
                {
                    throw Fail<EntityNotExistsException>("No favorite " + request.EntityId, HttpStatusCode.NotFound);
                }
                return new DeleteFavoriteResponse();
            });
        }

        public SearchResourcesResponse SearchResources(SearchResourcesRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                IEnumerable<ResourceRecord> candidates = data.Folders.Values.Where(f => f.State == ResourceStateType.ACTIVE)
                    .Cast<ResourceRecord>().Concat(data.Documents.Values.Where(IsListed));
                List<ResourceRecord> found = candidates
                    .Where(r => request.ResourceTypes.Count == 0 ||
                                request.ResourceTypes.Contains(r is FolderRecord ? ResourceType.FOLDER : ResourceType.DOCUMENT))
                    .Where(r => r.Name.IndexOf(request.QueryText ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(r => request.AncestorIds.Count == 0 || PathOf(data, r).Components.Any(c => request.AncestorIds.Contains(c.Id)))
                    .OrderBy(r => r.Name, StringComparer.Ordinal).ToList();
                SearchResourcesResponse response = new SearchResourcesResponse();
                response.Marker = Page(found, request.Limit, request.Marker, r => response.Items.Add(r is FolderRecord f
                    ? new ResponseItem { ResourceType = ResourceType.FOLDER, FolderMetadata = ToFolder(f), IsRootFolder = f.ParentFolderId == null }
                    : new ResponseItem { ResourceType = ResourceType.DOCUMENT, DocumentMetadata = ToDocument(data, (DocumentRecord)r) }));
                return response;
            });
        }

        public DescribeResourcePermissionsResponse DescribeResourcePermissions(DescribeResourcePermissionsRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                ResourceRecord resource = Resource(data, request.ResourceId);
                DescribeResourcePermissionsResponse response = new DescribeResourcePermissionsResponse();
                response.Principals.Add(new Principal
                {
                    Id = resource.OwnerId, Type = PrincipalType.USER,
                    ClaimOf = resource.OwnerId == caller ? ClaimType.CALLER : ClaimType.NONE,
                    Roles = new List<PermissionInfo> { new PermissionInfo { Role = RoleType.OWNER } }
                });
                return response;
            });
        }

        public CreateCustomMetadataResponse CreateCustomMetadata(CreateCustomMetadataRequest request)
        {
            return Invoke(request, (data, caller) =>
            {
                ResourceRecord resource = Resource(data, request.ResourceId);
                foreach (KeyValuePair<string, string> entry in request.CustomMetadata)
                {
                    resource.CustomMetadata[entry.Key] = entry.Value;
                }
                return new CreateCustomMetadataResponse();
            });
        }

        private RESP Invoke<RESP>(AmazonWebServiceRequest request, Func<WorkDocsData, string, RESP> call)
            where RESP : AmazonWebServiceResponse
        {
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                BeforeRequestEvent?.Invoke(this, new WebServiceRequestEventArgs(headers, request));
                return WorkDocsData.Update(data =>
                {
                    RESP response = call(data, Caller(data, headers));
                    response.ResponseMetadata.RequestId = Guid.NewGuid().ToString();
                    return response;
                });
            }
            catch (Exception e)
            {
                ExceptionEvent?.Invoke(this, new WebServiceExceptionEventArgs(e));
                throw;
            }
        }

        /// <returns>the user that the request's access token, or else the client's access key, was handed to</returns>
        private string Caller(WorkDocsData data, Dictionary<string, string> headers)
        {
            string key = headers.TryGetValue("Authentication", out string header) && header.StartsWith("Bearer ")
                ? header.Substring("Bearer ".Length)
                : credentials?.GetCredentials()?.AccessKey;
            if (key == null || !data.Sessions.TryGetValue(key, out SessionRecord session) || session.Expires < DateTime.UtcNow)
            {
                throw Fail<UnauthorizedOperationException>("The access token is not valid", HttpStatusCode.Unauthorized);
            }
            return session.UserId;
        }

        internal static T Fail<T>(string message, HttpStatusCode status) where T : AmazonServiceException
        {
            return (T)Activator.CreateInstance(typeof(T), message, ErrorType.Sender, typeof(T).Name.Replace("Exception", ""),
                Guid.NewGuid().ToString(), status);
        }

        private static FolderRecord Folder(WorkDocsData data, string id)
        {
            return id != null && data.Folders.TryGetValue(id, out FolderRecord folder)
                ? folder
                : throw Fail<EntityNotExistsException>("No folder " + id, HttpStatusCode.NotFound);
        }

        private static DocumentRecord Document(WorkDocsData data, string id)
        {
            return id != null && data.Documents.TryGetValue(id, out DocumentRecord document)
                ? document
                : throw Fail<EntityNotExistsException>("No document " + id, HttpStatusCode.NotFound);
        }

        private static ResourceRecord Resource(WorkDocsData data, string id)
        {
            return id != null && data.Documents.TryGetValue(id, out DocumentRecord document) ? document : (ResourceRecord)Folder(data, id);
        }

        private static VersionRecord Version(DocumentRecord document, string versionId)
        {
            return document.Versions.FirstOrDefault(v => v.Id == versionId) ??
                throw Fail<EntityNotExistsException>("No version " + versionId, HttpStatusCode.NotFound);
        }

        private static VersionRecord Latest(DocumentRecord document)
        {
            return document.Versions.LastOrDefault(v => v.Status == DocumentStatusType.ACTIVE);
        }

        private static bool IsListed(DocumentRecord document)
        {
            return document.State == ResourceStateType.ACTIVE && Latest(document) != null;
        }

        private static Dictionary<string, EntityType> Favorites(WorkDocsData data, string userId)
        {
            if (!data.Favorites.TryGetValue(userId, out Dictionary<string, EntityType> favorites))
            {
                data.Favorites[userId] = favorites = new Dictionary<string, EntityType>();
            }
            return favorites;
        }

        private static void EnsureCheckout(DocumentRecord document, string caller, string checkoutGuid)
        {
            if (document.Checkout != null && document.Checkout.CheckoutUserId != caller)
            {
                throw Fail<ResourceAlreadyCheckedOutException>("Document is checked out by another user", HttpStatusCode.Conflict);
            }
            if (document.Checkout?.CheckoutGuid != checkoutGuid)
            {
                throw Fail<DraftUploadOutOfSyncException>("The checkout of the upload is not the document's", HttpStatusCode.Conflict);
            }
        }

        private static void EnsureNameFree(WorkDocsData data, string parentFolderId, string name, string exceptId)
        {
            bool taken = data.Folders.Values.Any(f => f.ParentFolderId == parentFolderId && f.State == ResourceStateType.ACTIVE &&
                                                      f.Id != exceptId && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ||
                         data.Documents.Values.Any(d => d.ParentFolderId == parentFolderId && IsListed(d) &&
                                                        d.Id != exceptId && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (taken)
            {
                throw Fail<EntityAlreadyExistsException>("A resource named " + name + " exists", HttpStatusCode.Conflict);
            }
        }

        private static void Move(WorkDocsData data, ResourceRecord resource, string name, string parentFolderId)
        {
            string oldParent = resource.ParentFolderId;
            string newParent = parentFolderId ?? oldParent;
            string newName = name ?? resource.Name;
            Folder(data, newParent);
            EnsureNameFree(data, newParent, newName, resource.Id);
            resource.ParentFolderId = newParent;
            resource.Name = newName;
            resource.Modified = DateTime.UtcNow;
            if (resource is DocumentRecord document)
            {
                Latest(document).Name = newName;
            }
            Touch(data, oldParent);
            Touch(data, newParent);
        }

        private static void Delete(WorkDocsData data, ResourceRecord resource, bool recycle)
        {
            Touch(data, resource.ParentFolderId);
            if (recycle)
            {
                resource.State = ResourceStateType.RECYCLED;
                return;
            }
            if (resource is DocumentRecord document)
            {
                data.Documents.Remove(document.Id);
                document.Versions.ForEach(v => File.Delete(StubStore.S3ObjectPath(v.BucketName, v.Key)));
                return;
            }
            foreach (ResourceRecord child in data.Folders.Values.Cast<ResourceRecord>().Concat(data.Documents.Values)
                         .Where(r => r.ParentFolderId == resource.Id).ToList())
            {
                Delete(data, child, false);
            }
            data.Folders.Remove(resource.Id);
        }

        /// <summary>
        /// A change in a folder gives it a new signature.
        /// </summary>
        private static void Touch(WorkDocsData data, string folderId)
        {
            if (folderId != null && data.Folders.TryGetValue(folderId, out FolderRecord folder))
            {
                folder.Signature = WorkDocsData.NewId();
                folder.Modified = DateTime.UtcNow;
            }
        }

        private static string Page<T>(List<T> items, int limit, string marker, Action<T> add)
        {
            int start = string.IsNullOrEmpty(marker) ? 0 : int.Parse(marker, CultureInfo.InvariantCulture);
            int count = limit > 0 ? limit : 100;
            items.Skip(start).Take(count).ToList().ForEach(add);
            return start + count < items.Count ? (start + count).ToString(CultureInfo.InvariantCulture) : null;
        }

        private static ResourcePath PathOf(WorkDocsData data, ResourceRecord resource)
        {
            ResourcePath path = new ResourcePath();
            for (ResourceRecord r = resource; r != null; r = r.ParentFolderId == null ? null : Folder(data, r.ParentFolderId))
            {
                path.Components.Insert(0, new ResourcePathComponent { Id = r.Id, Name = r.Name });
            }
            return path;
        }

        private static User ToUser(WorkDocsData data, string userId)
        {
            UserRecord user = data.Users[userId];
            return new User { Id = user.Id, Username = user.Username, GivenName = user.Username, Surname = "", RootFolderId = user.RootFolderId };
        }

        private static FolderMetadata ToFolder(FolderRecord folder)
        {
            return new FolderMetadata
            {
                Id = folder.Id, Name = folder.Name, CreatorId = folder.OwnerId, ParentFolderId = folder.ParentFolderId,
                Created = folder.Created.ToUniversalTime().ToString(ISO_FORMAT, CultureInfo.InvariantCulture),
                Modified = folder.Modified.ToUniversalTime().ToString(ISO_FORMAT, CultureInfo.InvariantCulture),
                ResourceState = folder.State, Signature = folder.Signature
            };
        }

        private static DocumentMetadata ToDocument(WorkDocsData data, DocumentRecord document)
        {
            VersionRecord latest = Latest(document);
            return new DocumentMetadata
            {
                Id = document.Id, CreatorId = document.OwnerId, ParentFolderId = document.ParentFolderId,
                CreatedTimestamp = document.Created, ModifiedTimestamp = document.Modified, ResourceState = document.State,
                LatestVersionMetadata = latest == null ? null : ToVersion(document, latest),
                VersionMetadata = latest == null ? ToVersion(document, document.Versions.Last()) : null,
                Owner = ToUser(data, document.OwnerId), CheckoutInfo = document.Checkout
            };
        }

        private static DocumentVersionMetadata ToVersion(DocumentRecord document, VersionRecord version)
        {
            return new DocumentVersionMetadata
            {
                Id = version.Id, Name = version.Name, ContentType = version.ContentType, Size = version.Size,
                Signature = version.Md5, Md5 = version.Md5, Status = version.Status,
                Modified = document.Modified.ToUniversalTime().ToString(ISO_FORMAT, CultureInfo.InvariantCulture),
                CreatedTimestamp = version.Created, ModifiedTimestamp = document.Modified,
                ContentCreatedTimestamp = version.ContentCreated, ContentModifiedTimestamp = version.ContentModified,
                CreatorId = version.CreatorId
            };
        }
    }
}
