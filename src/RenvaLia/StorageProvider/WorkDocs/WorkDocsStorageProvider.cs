/*
 * Adapts a document-service backend to the app's storage and search interfaces: it lists folders,
 * reads metadata, uploads document versions through S3, works out permissions, searches and lists
 * favorites. Three local folders frame the tree: a synthetic root holds "Shared With Me" and "My
 * Documents", and only My Documents maps to a real remote folder. Remote calls go through the
 * injected client, and results are turned into the app's metadata types. Uploads run in a fixed
 * order: check the lock, initiate a version, push bytes to S3, then commit the version or abort
 * it. Some failures lead to at most one changed retry before they are turned into
 * WillNotBeUploadedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.WorkDocs;
using Amazon.WorkDocs.Model;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.S3Util;
using RenvaLia.Search;
using RenvaLia.StorageProvider.WorkDocs.Exceptions;
using RenvaLia.StorageProvider.WorkDocs.Util;
using RenvaLia.Sync.Exceptions;
using RenvaLia.Util;
using EvmeLor;
using IxbeRex;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;
using Newtonsoft.Json;

namespace RenvaLia.StorageProvider.WorkDocs
{
    public partial class WorkDocsStorageProvider : IStorageProvider, ISearchProvider
    {
        /// <summary>
        /// Always holds this instance, set in the constructor, so callers that ask for a search
        /// provider get the storage provider itself.
        /// </summary>
        public Optional<ISearchProvider> SearchProvider { get; }

        public IFeatureManager FeatureManager
        {
            get => featureManager;
            // Objects.RequireNonNull rejects null, so the field is never left empty; the
            // constructor sets a NullFeatureManager before any caller can set another.
            set => featureManager = Objects.RequireNonNull(value);
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDocsStorageProvider));

        /// <summary>
        /// Synthetic ids for the two local top-level folders. FetchFolderMetadata, ListFolder,
        /// ListFolderPage and GetResourcePermissions check for them before making any remote call.
        /// </summary>
        public static readonly string ROOT_FOLDER_ID = "ROOT";
        public static readonly string SHARED_ROOT_FOLDER_ID = "SHARED";
        private static readonly TimeSpan GROUP_CACHE_EXPIRATION = TimeSpan.FromMinutes(30);

        internal static readonly int MAX_CREATE_RETRIES = 2;
        /// <summary>
        /// Exception types that the retry strategies built in the constructors treat as retryable;
        /// the list is shared by every instance.
        /// </summary>
        private static List<Func<Exception, bool>> DECIDERS = RetryDeciders.ForTypesOrAmazonServiceException(
            typeof(IOException), typeof(WebException), typeof(RetryableException), typeof(InvalidAccessTokenException));

        private readonly string userId;
        private readonly RegionEndpoint userRegion;
        private readonly IPelriLio client;
        private readonly IMetricsReporter metricsReporter;
        private readonly S3Helper s3Helper;
        private readonly IAvailabilityTracker availabilityTracker;

        /// <summary>
        /// Each instance builds these with DateTime.Now timestamps, so their dates show when the
        /// provider was created, not anything on the server.
        /// </summary>
        internal readonly LocalFolderMetadata ROOT_FOLDER;
        internal readonly LocalFolderMetadata SHARED_FOLDER;
        internal readonly LocalFolderMetadata MY_DOCUMENTS_FOLDER;

        private IFeatureManager featureManager;

        /// <summary>
        /// Public entry point: it builds the S3 helper from the metrics reporter and region, then
        /// delegates to the full constructor with a backoff retry strategy. Because userId is
        /// passed through, a non-null id makes construction do remote work.
        /// </summary>
        public WorkDocsStorageProvider(string userId, RegionEndpoint userRegion, IPelriLio client,
            IMetricsReporter metricsReporter, IAvailabilityTracker availabilityTracker)
            : this(userId, userRegion, client, metricsReporter, new S3Helper(metricsReporter, userRegion),
                availabilityTracker,
                new RetryStrategy(DECIDERS, 3, 100, RetryStrategy.EXPONENTIAL_BACKOFF))
        {
        }

        /// <summary>
        /// Passes null as the user id, so with the base GetUserId the chained constructor skips its
        /// profile and My Documents lookups. The id and a local My Documents folder built from
        /// rootFolderId are then set here, with no remote call.
        /// </summary>
        internal WorkDocsStorageProvider(string userId, IPelriLio client, S3Helper s3Helper,
            IMetricsReporter metricsReporter, string rootFolderId, IAvailabilityTracker availabilityTracker)
            : this(null, (RegionEndpoint)null, client, metricsReporter, s3Helper, availabilityTracker,
                new RetryStrategy(DECIDERS, 3, 100, RetryStrategy.EXPONENTIAL_BACKOFF))
        {
            this.userId = userId;
            MY_DOCUMENTS_FOLDER = new LocalFolderMetadata(rootFolderId, "My Documents", Optional.Empty<string>(),
                DateTime.Now, DateTime.Now, 0);
        }

        private WorkDocsStorageProvider(string userId, RegionEndpoint userRegion, IPelriLio client,
            IMetricsReporter metricsReporter, S3Helper s3Helper, IAvailabilityTracker availabilityTracker,
            RetryStrategy customRetryStrategy)
        {
            // Set first, so it is in place even if the remote lookups below throw.
            SearchProvider = Optional.Of<ISearchProvider>(this);

            this.userId = userId;
            this.userRegion = userRegion;
            this.client = client;
            this.metricsReporter = metricsReporter;
            this.s3Helper = s3Helper;
            this.availabilityTracker = availabilityTracker;
            // Goes through the property setter, so a non-null default feature manager is in place
            // before any upload checks a feature flag.
            FeatureManager = new NullFeatureManager();

            ROOT_FOLDER = new LocalFolderMetadata(ROOT_FOLDER_ID, "", Optional.Empty<string>(),
                DateTime.Now, DateTime.Now, 0);
            SHARED_FOLDER = new LocalFolderMetadata(SHARED_ROOT_FOLDER_ID, "Shared With Me",
                Optional.Empty<string>(), DateTime.Now, DateTime.Now, 0);

            // Only a known user id triggers remote work. The profile is always fetched, with
            // retries, before availability is checked; when retries run out, the original
            // exception escapes the constructor.
            if (GetUserId().HasValue)
            {
                UserProfile userProfile =
                    customRetryStrategy.Call<UserProfile>(() => this.GetUserProfile(),
                        OnRetriesExhaustedThrow.OriginalException);
                // When the tracker reports the service unavailable, My Documents is built from the
                // configured root folder id with an empty signature instead of from a remote
                // lookup.
                if (!availabilityTracker.IsAvailable())
                {
                    MY_DOCUMENTS_FOLDER = new LocalFolderMetadata(AppSettings.RootFolderId, "My Documents",
                        Optional.of(""), DateTime.Now, DateTime.Now, 0);
                }
                else
                {
                    // The remote folder's own name is replaced with "My Documents", and a failed
                    // lookup after retries rethrows the original exception.
                    MY_DOCUMENTS_FOLDER = customRetryStrategy.Call<LocalFolderMetadata>(() =>
                            this.GetFolderMetadata(userProfile.RootFolderId, Optional.of<string>("My Documents")),
                        OnRetriesExhaustedThrow.OriginalException);
                }
            }
        }

        public virtual Optional<string> GetUserId()
        {
            return Optional.ofNullable(userId);
        }

        public LocalFolderMetadata GetRootFolderMetadata()
        {
            return ROOT_FOLDER;
        }

        /// <summary>
        /// The two synthetic ids return the cached local objects; any other id is looked up
        /// remotely with its real name kept.
        /// </summary>
        public LocalFolderMetadata FetchFolderMetadata(string folderId)
        {
            if (folderId == SHARED_ROOT_FOLDER_ID)
            {
                return SHARED_FOLDER;
            }
            else if (folderId == ROOT_FOLDER_ID)
            {
                return ROOT_FOLDER;
            }
            else
            {
                return GetFolderMetadata(folderId, Optional.Empty<string>());
            }
        }

        /// <summary>
        /// Wraps the download in a "GetS3StreamFromPresignedUrl" report; the same report is passed
        /// on so the S3 request ids can be attached to it.
        /// </summary>
        private Stream GetS3StreamFromPreSignedUrlInstrumented(string documentId, string url)
        {
            MetricsReport report = metricsReporter.CreateReport("GetS3StreamFromPresignedUrl");
            return MetricsUtils.Instrument(report, "call",
                delegate() { return GetS3StreamFromPreSignedUrl(documentId, url, report); },
                true);
        }

        private Stream GetS3StreamFromPreSignedUrl(string documentId, string url, MetricsReport report)
        {
            try
            {
                // A plain GET on the pre-signed URL; the S3 client's user agent is reused so these
                // requests look like the helper's own S3 calls.
                HttpWebRequest request = WebRequest.CreateHttp(url);
                request.UserAgent = s3Helper.AmazonS3Config.UserAgent;
                WebResponse response = request.GetResponse();
                // The S3 request id headers are logged and stored on the report for tracing.
                // Missing headers give null values, not an error.
                if (response.Headers != null)
                {
                    string s3RequestId = response.Headers["x-amz-request-id"];
                    string s3ExtendedRequestId = response.Headers["x-amz-id-2"];
                    LOG.Info("S3DownloadFromPreSignedUrl for documentId='" + documentId + "': RequestId='" +
                             s3RequestId + "', ExtendedRequestId='" + s3ExtendedRequestId + "'");
                    report.Properties["S3RequestId"] = s3RequestId;
                    report.Properties["S3ExtendedRequestId"] = s3ExtendedRequestId;
                }

                // The open response stream goes to the caller, who must dispose it to release the
                // connection.
                return response.GetResponseStream();
            }
            catch (Exception e)
            {
                // Only a WebException whose S3 error body can be parsed yields request ids. Every
                // other failure, including one with no parseable body, falls through to the
                // generic S3OperationException below, with the original exception kept as inner.
                WebException we = e as WebException;
                if (we != null)
                {
                    Optional<S3DownloadError> s3DownloadError = ExceptionUtils.GetS3DownloadErrorSafely(we);
                    if (s3DownloadError.HasValue)
                    {
                        // KMS failures are also logged at Error level before the shared Info log,
                        // so key problems stand out from ordinary download errors.
                        if (ExceptionUtils.IsKMSError(s3DownloadError.Value))
                        {
                            LOG.Error("S3 Download failed due to KMS error: S3Error='" +
                                      s3DownloadError.Value.ToString() + "'");
                        }

                        LOG.Info("S3DownloadFromPreSignedUrl for documentId='" + documentId + "': S3Error='" +
                                 s3DownloadError.Value.ToString() + "'");
                        report.Properties["S3RequestId"] = s3DownloadError.Value.RequestId;
                        report.Properties["S3ExtendedRequestId"] = s3DownloadError.Value.HostId;
                        throw new S3OperationException(S3Operation.Download, s3DownloadError.Value.RequestId,
                            s3DownloadError.Value.HostId, "S3 download failed: documentId='" + documentId + "'", e);
                    }
                }

                throw new S3OperationException(S3Operation.Download,
                    "S3 download failed: documentId='" + documentId + "'", e);
            }
        }

        public void ListFolder(string folderId, out List<LocalFolderMetadata> folders,
            out List<FileMetadata> documents)
        {
            // The synthetic root never calls the server: it always holds exactly the Shared and My
            // Documents folders and no documents.
            if (ROOT_FOLDER_ID.Equals(folderId))
            {
                folders = new List<LocalFolderMetadata> { SHARED_FOLDER, MY_DOCUMENTS_FOLDER };
                documents = new List<FileMetadata>();
                return;
            }

            if (SHARED_ROOT_FOLDER_ID.Equals(folderId))
            {
                // Pages of 999 entries are requested and merged until the server returns no
                // marker.
                ListSharedHelper(999, out folders, out documents);
                return;
            }

            ListFolderHelper(folderId, 999, out folders, out documents);
        }

        public string ListFolderPage(string folderId, int pageSize, string nextPageToken,
            out List<LocalFolderMetadata> folders, out List<FileMetadata> documents)
        {
            if (ROOT_FOLDER_ID.Equals(folderId))
            {
                folders = new List<LocalFolderMetadata> { SHARED_FOLDER, MY_DOCUMENTS_FOLDER };
                documents = new List<FileMetadata>();
                // A null token tells the caller there is no further page; the root always fits in
                // one page.
                return null;
            }

            if (SHARED_ROOT_FOLDER_ID.Equals(folderId))
            {
                return ListSharedPageHelper(pageSize, nextPageToken, out folders, out documents);
            }

            return ListFolderPageHelper(folderId, pageSize, nextPageToken, out folders, out documents);
        }

        /// <summary>
        /// Walks every page by feeding each returned marker into the next call, starting from null,
        /// and concatenates the results in page order.
        /// </summary>
        private void ListFolderHelper(string folderId, int pageSize, out List<LocalFolderMetadata> folders,
            out List<FileMetadata> documents)
        {
            folders = new List<LocalFolderMetadata>();
            documents = new List<FileMetadata>();

            string next = null;
            do
            {
                List<LocalFolderMetadata> subFolders;
                List<FileMetadata> subDocs;
                next = ListFolderPageHelper(folderId, pageSize, next, out subFolders, out subDocs);
                folders.AddRange(subFolders);
                documents.AddRange(subDocs);
            } while (next != null);
        }

        private void ListSharedHelper(int pageSize, out List<LocalFolderMetadata> folders,
            out List<FileMetadata> documents)
        {
            folders = new List<LocalFolderMetadata>();
            documents = new List<FileMetadata>();

            string next = null;
            do
            {
                List<LocalFolderMetadata> subFolders;
                List<FileMetadata> subDocs;
                next = ListSharedPageHelper(pageSize, next, out subFolders, out subDocs);
                folders.AddRange(subFolders);
                documents.AddRange(subDocs);
            } while (next != null);
        }

        /// <summary>
        /// Recycled folders are rejected with ResourceRecycledException instead of being mapped, so
        /// callers can treat them as gone. The name is passed in so My Documents can show a fixed
        /// label.
        /// </summary>
        private static LocalFolderMetadata ToFolderMetadata(FolderMetadata folder, string nameOverride)
        {
            if (folder.ResourceState == ResourceStateType.RECYCLED)
            {
                throw new ResourceRecycledException(folder.Id, RenvaLia.Cache.Model.ResourceType.FOLDER);
            }
            return new LocalFolderMetadata(folder.Id, nameOverride, Optional.ofNullable(folder.Signature),
                convertIsoToDateTime(folder.Created), convertIsoToDateTime(folder.Modified), folder.LatestVersionSize);
        }

        /// <summary>
        /// Accepts only the exact form with three fractional digits and a literal Z, for example
        /// "...T10:15:30.123Z"; other forms make ParseExact throw FormatException. The result has
        /// Unspecified kind, which ToLocalTime treats as UTC, so the value comes back in local
        /// time.
        /// </summary>
        private static DateTime convertIsoToDateTime(string iso)
        {
            return DateTime.ParseExact(iso, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();
        }

        private static LocalFolderMetadata ToFolderMetadata(FolderMetadata folder)
        {
            return ToFolderMetadata(folder, folder.Name);
        }

        /// <summary>
        /// Uses the latest version when present, otherwise the version metadata. The path is given
        /// as a delegate, so GetPath is not called while the search results are being built.
        /// </summary>
        private SearchFileMetadata ToSearchFileMetadata(DocumentMetadata document)
        {
            Amazon.WorkDocs.Model.DocumentVersionMetadata documentVersion =
                document.LatestVersionMetadata ?? document.VersionMetadata;
            return new SearchFileMetadata(() => GetPath(document.Id, RenvaLia.Cache.Model.ResourceType.FILE), documentVersion.Name,
                convertIsoToDateTime(documentVersion.Modified), documentVersion.Size,
                Optional.Of(ToOwner(document.Owner)));
        }

        /// <summary>
        /// Recycled documents throw instead of mapping. The signature falls back to the MD5 when
        /// the version has none.
        /// </summary>
        private FileMetadata ToFileMetadata(DocumentMetadata document)
        {
            if (document.ResourceState == ResourceStateType.RECYCLED)
            {
                throw new ResourceRecycledException(document.Id, RenvaLia.Cache.Model.ResourceType.FILE);
            }
            Amazon.WorkDocs.Model.DocumentVersionMetadata documentVersion =
                document.LatestVersionMetadata ?? document.VersionMetadata;
            string signature = documentVersion.Signature ?? documentVersion.Md5;

            // A content timestamp with Unspecified kind, which is what an unset default DateTime
            // has, is replaced by the document's own created or modified timestamp.
            return new FileMetadata(document.Id, documentVersion.Name,
                documentVersion.ContentCreatedTimestamp.Kind == DateTimeKind.Unspecified
                    ? document.CreatedTimestamp
                    : documentVersion.ContentCreatedTimestamp,
                documentVersion.ContentModifiedTimestamp.Kind == DateTimeKind.Unspecified
                    ? document.ModifiedTimestamp
                    : documentVersion.ContentModifiedTimestamp,
                document.ParentFolderId, documentVersion.Size,
                signature, toResourceLock(document.CheckoutInfo));
        }

        public LocalFolderMetadata CreateFolder(string parentFolderId, string folderName)
        {
            return CreateFolderHelper(parentFolderId, folderName, 0);
        }

        public FileMetadata CreateDocument(ResourceMetadata metadata, string parentFolderId, string documentName,
            FileStream inputStream, string fileFullPath)
        {
            using (Profiler.Measure("fileFullPath", fileFullPath, "documentName", documentName, "parentFolderId", parentFolderId))
            {
                // New documents have no lock and no retry paths, so a lock, draft-sync or
                // signature failure becomes WillNotBeUploadedException on the first attempt.
                return UploadDocumentInternal(metadata, parentFolderId, documentName, inputStream, fileFullPath,
                    false, false, false);
            }
        }

        public FileMetadata UploadDocument(ResourceMetadata metadata, string parentFolderId, string documentName,
            FileStream inputStream, string fileFullPath, Optional<ResourceLock> lockData)
        {
            using (Profiler.Measure("fileFullPath", fileFullPath, "documentName", documentName, "parentFolderId", parentFolderId))
            {
                // The lock check runs only when the caller holds lock data, and both retry paths
                // are enabled for this first attempt.
                return UploadDocumentInternal(metadata, parentFolderId, documentName, inputStream, fileFullPath,
                    lockData.HasValue, true, true);
            }
        }

        /// <summary>
        /// The flags shape a small retry tree. Each retry turns its own flag off, so each path is
        /// taken at most once. A draft-sync retry forces the lock check and still allows one
        /// signature retry. A signature retry turns everything off, so the recursion ends after two
        /// extra attempts at most.
        /// </summary>
        private FileMetadata UploadDocumentInternal(ResourceMetadata metadata, string parentFolderId,
            string documentName, FileStream inputStream, string fileFullPath,
            bool isDocumentLocked, bool retryOnDraftUploadOutOfSyncException, bool retryOnSignatureMismatch)
        {
            try
            {
                Optional<ResourceLock> lockData = Optional.Empty<ResourceLock>();
                string lockId = null;

                // The remote document is read before anything is initiated. A lock held by another
                // user or an outdated signature throws here, so no version is left half-created.
                if (isDocumentLocked)
                {
                    FileMetadata remoteFileMetadata = FetchDocumentMetadata(metadata.Id);
                    lockData = remoteFileMetadata.LockData;
                    ValidateLockAndSignature(remoteFileMetadata, metadata);
                    // Only the lock id goes into the initiate request; lockData is kept and
                    // returned in the result.
                    lockId = lockData.ValueOrDefault()?.LockId;
                }

                string contentType = ContentTypeResolver.GetContentType(documentName);
                long fileSize = inputStream.Length;
                // A strict comparison, so a file exactly at the helper's threshold is still sent
                // as a single PUT.
                bool multipartUpload = fileSize > s3Helper.MultipartUploadCriteriaBytes;

                Amazon.WorkDocs.Model.InitiateDocumentVersionUploadResponse initiateResponse =
                    InitiateDocumentUpload(documentName, metadata, parentFolderId, contentType, lockId,
                        multipartUpload ? UploadMethodType.MULTIPART : UploadMethodType.PUT);


                string hashString;
                try
                {
                    MetricsReport report = metricsReporter.CreateReport("S3" +
                                                                        (multipartUpload ? "Multipart" : "Unipart") +
                                                                        "Upload");
                    report.AddCount("FileSize", fileSize);

                    // The returned hash becomes the signature of the FileMetadata built below.
                    hashString = s3Helper.UploadDocumentToS3(contentType, inputStream, fileFullPath, initiateResponse,
                        multipartUpload, report);

                    LOG.Info(string.Format("File upload info: multipartUpload='{0}', size='{1}', md5Hash='{2}'", multipartUpload, fileSize, hashString));
                    // The version is committed only after the S3 upload returns, so a failed
                    // transfer never leaves a committed but empty version.
                    UpdateDocumentVersion(initiateResponse);
                }
                catch
                {
                    LOG.Warn("Aborting document version upload: documentId='" + metadata.Id + "', documentVersionId='" +
                             initiateResponse.Metadata.LatestVersionMetadata.Id + "',documentName='" + documentName +
                             "'");
                    // Any failure after initiation aborts the pending version. The abort runs
                    // through RunSafely, and the original exception is then rethrown to the outer
                    // handlers.
                    Functions.RunSafely(() => AbortDocumentVersionUpload(initiateResponse),
                        Optional.Of("Failure when aborting document version upload"), true);
                    throw;
                }

                // Dates and size come from the local metadata, not the server; the id comes from
                // the initiate response.
                return new FileMetadata(initiateResponse.Metadata.Id, documentName,
                    metadata.CreatedDate, metadata.LastUpdatedDate,
                    parentFolderId, metadata.Size, hashString, lockData);
            }
            catch (SignatureMismatch e)
            {
                // The unlock-and-retry path needs all three: the feature flag, a first-attempt
                // caller, and a .pst file name. Any other case is reported as a signature mismatch
                // that will not be uploaded.
                if (!this.FeatureManager.IsFeatureEnabled(FeatureName.UnlockFileWhenUploadFailWithSignatureMismatch) ||
                    !retryOnSignatureMismatch || !IsPstFile(documentName))
                {
                    throw new WillNotBeUploadedException("Local draft version is based on outdated version of the document.", WillNotBeUploadedErrorCode.SIGNATURE_MISMATCH);
                }

                try
                {
                    // The lock is released first; the retry below then skips the lock check and
                    // cannot retry again.
                    MetricsUtils.Instrument(metricsReporter.CreateReport("RetryUploadDocument"),
                        "SignatureMismatch.Unlock", delegate { Unlock(metadata.Id); }, false);
                }
                catch (Exception unlockException)
                {
                    LOG.Error("Unlock failed: docId='" + metadata.Id + "', documentName='" + documentName + "'",
                        unlockException);
                    // A failed unlock is logged and reported as the same signature mismatch, so
                    // callers see one error code for both cases.
                    throw new WillNotBeUploadedException("Local draft version is based on outdated version of the document.", WillNotBeUploadedErrorCode.SIGNATURE_MISMATCH);
                }

                LOG.Error("SignatureMismatch occurred while uploading. Retrying after unlocking the file", e);
                return UploadDocumentInternal(metadata, parentFolderId, documentName, inputStream, fileFullPath,
                    false, false, false);
            }
            catch (DraftUploadOutOfSyncException e)
            {
                if (!retryOnDraftUploadOutOfSyncException)
                {
                    throw new WillNotBeUploadedException("Document lock information is out of date.", WillNotBeUploadedErrorCode.DRAFT_UPLOAD_OUT_OF_SYNC, e);
                }

                LOG.Error("DraftUploadOutOfSyncException occurred while uploading. Retrying", e);
                // The retry forces the lock check, so the remote lock is read again before the
                // second attempt.
                return UploadDocumentInternal(metadata, parentFolderId, documentName, inputStream, fileFullPath,
                    true, false, true);
            }
            catch (ResourceAlreadyCheckedOutException e)
            {
                // Never retried: another user's checkout is final for this upload.
                throw new WillNotBeUploadedException("Draft is checked out by someone else.", WillNotBeUploadedErrorCode.RESOURCE_ALREADY_CHECKED_OUT, e);
            }
        }

        /// <summary>
        /// An unlocked remote document passes with no signature check. A locked one must be held by
        /// this provider's user and must still carry the signature the local draft was based on.
        /// </summary>
        private void ValidateLockAndSignature(FileMetadata remoteFileMetadata, ResourceMetadata metadata)
        {
            if (!remoteFileMetadata.LockData.HasValue)
            {
                LOG.Info("Document is not locked now");
                return;
            }

            string lockOwner = remoteFileMetadata.LockData.Value.OwnerUserId;
            // A null userId never matches a real lock owner, so a provider built without a user id
            // rejects every locked document here.
            if (!Equals(userId, lockOwner))
            {
                LOG.Info("A different user: " + lockOwner + " is holding the lock on document");
                throw new WillNotBeUploadedException("A different user: " + lockOwner + " is holding the lock on document", WillNotBeUploadedErrorCode.OWNER_MISMATCH);
            }

            // We should not upload, if we find signature mismatch
            if (!Equals(metadata.CachedSignature, remoteFileMetadata.Signature))
            {
                LOG.Info("Local draft version with signature: " + metadata.CachedSignature +
                         " is based on an older remote version, will not upload conflict. Remote Signature is: " +
                         remoteFileMetadata.Signature);
                // This private exception is caught in UploadDocumentInternal, where it either
                // starts the .pst unlock retry or becomes WillNotBeUploadedException.
                throw new SignatureMismatch();
            }
        }

        /// <summary>
        /// Case-insensitive on the extension and excludes names beginning with "~": "Mail.PST"
        /// passes, while "~Mail.pst" and "Mail.pst.bak" do not.
        /// </summary>
        private bool IsPstFile(string fileName)
        {
            return fileName != null &&
                   fileName.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) &&
                   !fileName.StartsWith("~", StringComparison.Ordinal);
        }

        private class SignatureMismatch : Exception
        {
            public SignatureMismatch()
            {
            }
        }

        /// <summary>
        /// A document with no checkout info has no lock; otherwise the checkout id and user become
        /// the lock id and owner.
        /// </summary>
        private static Optional<ResourceLock> toResourceLock(CheckoutInfoType checkoutInfo)
        {
            if (checkoutInfo == null) return Optional.Empty<ResourceLock>();
            return Optional.of(new ResourceLock(checkoutInfo.CheckoutGuid, checkoutInfo.CheckoutUserId));
        }

        private static string ToOwner(User user)
        {
            // A null user gives an empty string; otherwise the result is "Given, Surname", and a
            // missing part still leaves the comma and space.
            return user == null ? "" : user.GivenName + ", " + user.Surname;
        }

        /// <summary>
        /// The synthetic folders allow neither create nor delete, and My Documents allows create
        /// only; only other ids cost a remote permissions call.
        /// </summary>
        public virtual ResourcePermissions GetResourcePermissions(string resourceId)
        {
            if (ROOT_FOLDER_ID.Equals(resourceId))
            {
                return new ResourcePermissions(false, false);
            }

            if (SHARED_ROOT_FOLDER_ID.Equals(resourceId))
            {
                return new ResourcePermissions(false, false);
            }

            if (MY_DOCUMENTS_FOLDER.Id.Equals(resourceId))
            {
                return new ResourcePermissions(true, false);
            }

            return RetrieveResourcePermissions(resourceId);
        }

        private ResourcePermissions RetrieveResourcePermissions(string resourceId)
        {
            // Rights only grow, starting from none. OWNER or COOWNER grants both, CONTRIBUTOR
            // grants create, and other roles add nothing. For example, roles [CONTRIBUTOR, OWNER]
            // give create on the first role and both on the second, and the loop then stops early.
            bool canCreate = false;
            bool canDelete = false;

            foreach (PermissionInfo p in GetMyResourcePermissions(resourceId))
            {
                if (p.Role.Equals(RoleType.OWNER) || p.Role.Equals(RoleType.COOWNER))
                {
                    canCreate = canDelete = true;
                }
                else if (p.Role.Equals(RoleType.CONTRIBUTOR))
                {
                    canCreate = true;
                }

                if (canCreate && canDelete)
                {
                    break;
                }
            }

            return new ResourcePermissions(canCreate, canDelete);
        }

        private List<PermissionInfo> GetMyResourcePermissions(string resourceId)
        {
            List<Principal> principals = DescribeResourcePermissions(resourceId);

            List<PermissionInfo> permissions = new List<PermissionInfo>();
            foreach (Principal p in principals)
            {
                // Organization-wide principals always count. Group and user principals count only
                // when claimed as the caller, so other people's grants listed on the resource are
                // ignored.
                if (p.Type == PrincipalType.ORGANIZATION ||
                    (p.ClaimOf == ClaimType.CALLER && (p.Type == PrincipalType.GROUP || p.Type == PrincipalType.USER)))
                {
                    permissions.AddRange(p.Roles);
                }
            }

            return permissions;
        }

        public List<SearchFileMetadata> SearchFile(string query, LocationFilter locationFilter)
        {
            return SearchFileNew(query, locationFilter);
        }

        private List<SearchFileMetadata> SearchFileNew(string query, LocationFilter locationFilter)
        {
            List<DocumentMetadata> responseFileList = new List<DocumentMetadata>();

            // Each page request receives the previous marker and returns the new one, so paging
            // stops when the server sends none.
            GetAllPages(request =>
            {
                SearchResourcesResponse response = SearchResources(query,
                    locationFilter == LocationFilter.MY_FILES ? new[] { Amazon.WorkDocs.ResourceType.DOCUMENT } : new[] { Amazon.WorkDocs.ResourceType.DOCUMENT }, request, locationFilter);
                // Folder hits and root-folder items are dropped, so only documents reach the
                // results.
                List<DocumentMetadata> docs = response.Items.Where(fmd => fmd.DocumentMetadata != null)
                    .Where(fmd => !fmd.IsRootFolder)
                    .Select(fmd => fmd.DocumentMetadata)
                    .ToList();
                responseFileList.AddRange(docs);

                return response.Marker;
            });

            return responseFileList.Select(ToSearchFileMetadata).ToList();
        }

        public string GetDocumentRelativePath(string documentId)
        {
            return GetPath(documentId, RenvaLia.Cache.Model.ResourceType.FILE);
        }

        public List<FavoriteResource> ListFavorites()
        {
            List<FavoriteResource> favorites = new List<FavoriteResource>();
            GetAllPages(request =>
            {
                ListFavoritesResponse favoritesResponse = ListFavorites(request);
                favorites.AddRange(favoritesResponse.Folders.Select(ToFavorite));
                favorites.AddRange(favoritesResponse.Documents.Select(ToFavorite));
                return favoritesResponse.Marker;
            });
            return favorites;
        }

        /// <summary>
        /// Ids the caller can no longer reach, through denied access or deletion, are skipped
        /// silently; any other error stops the conversion. Every type except FOLDER is treated as a
        /// file.
        /// </summary>
        private List<FavoriteResource> ConvertIdsToFavoritesHelper(List<string> ids, RenvaLia.Cache.Model.ResourceType type)
        {
            List<FavoriteResource> favoriteResources = new List<FavoriteResource>();
            foreach (string id in ids)
            {
                try
                {
                    if (type == RenvaLia.Cache.Model.ResourceType.FOLDER)
                        favoriteResources.Add(ToFavorite(id, RenvaLia.Cache.Model.ResourceType.FOLDER));
                    else
                        favoriteResources.Add(ToFavorite(id, RenvaLia.Cache.Model.ResourceType.FILE));
                }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedResourceAccessException || ex is EntityNotExistsException)
                        continue;
                    else
                        throw;
                }
            }
            return favoriteResources;
        }

        /// <summary>
        /// The first call gets a null token, and each later call gets the token the previous one
        /// returned; the paginator runs at least once.
        /// </summary>
        private void GetAllPages(Func<string, string> paginator)
        {
            string nextToken = null;
            do
            {
                nextToken = paginator.Invoke(nextToken);
            } while (nextToken != null);
        }

        private FavoriteResource ToFavorite(string id, Cache.Model.ResourceType type)
        {
            return new FavoriteResource(id, type, GetPath(id, type));
        }

        private FavoriteResource ToFavorite(Favorite fav)
        {
            // Only DOCUMENT entities map to files; every other entity type is treated as a folder.
            Cache.Model.ResourceType type = fav.EntityType == EntityType.DOCUMENT
                ? Cache.Model.ResourceType.FILE
                : Cache.Model.ResourceType.FOLDER;
            return new FavoriteResource(fav.EntityId, type, GetPath(fav.EntityId, type));
        }

        private string PathComponentName(ResourcePathComponent comp)
        {
            // The My Documents folder maps to its fixed path constant whatever its remote name is;
            // every other component is its name after the root prefix.
            if (comp.Id == MY_DOCUMENTS_FOLDER.Id)
            {
                return Constants.MY_DOCUMENTS_PATH;
            }
            else
            {
                return Constants.ROOT_RELATIVE_PATH + comp.Name;
            }
        }

        /// <summary>
        /// Wraps one service call in a metrics report named after the delegate's method and a
        /// profiler scope named after the request type. RequestHelper receives a callback that logs
        /// the request's type, the given request id and the request serialized as JSON.
        /// </summary>
        private RESP log<REQ, RESP> (REQ request, Func<REQ, RESP> call)
            where REQ : AmazonWebServiceRequest
            where RESP : AmazonWebServiceResponse
        {
            MetricsReport report = metricsReporter.CreateReport(call.Method.Name);
            return RequestHelper.Call(request, req =>
            {
                using (Profiler.Measure(metricName: "WorkDocs->" + request.GetType().Name))
                {
                    return MetricsUtils.Instrument(report, "call", req, call);
                }
            }, delegate (string requestId) {
                string className = request.GetType().FullName;
                string parameters = JsonConvert.SerializeObject(request);
                LOG.Info(className + " id:" + requestId + " parameters:" + parameters);
            });
        }

    }
}
