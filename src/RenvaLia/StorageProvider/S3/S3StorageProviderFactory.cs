/*
 * Builds an S3-backed storage provider, plus the companion objects that the caller receives
 * through out parameters. Credentials come from Options when all four S3 settings are non-empty;
 * otherwise they come from the organization info provider. The permissions-manager factory
 * captures the same provider instance that is returned. User info, log upload, name validation and
 * availability tracking get fixed values.
 */
using System;
using System.Collections.Generic;
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using RenvaLia.FileSystem;
using RenvaLia.Native;
using RenvaLia.S3.Auth;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using IxbeRex.User;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider.S3
{
    public class S3StorageProviderFactory : IStorageProviderFactory
    {
        public IFeatureManager FeatureManager { private get; set; }

        public IStorageProvider Create(
            ISystemNotification systemNotification,
            Options options,
            IAvailabilityTracker availabilitytracker,
            Optional<IOrganizationInfoProvider> organizationInfoProvider,
            List<IAuthCodeProvider> additionalAuthCodeProviders,
            List<IRefreshTokenProvider> additionalRefreshTokenProviders,
            AuthMethod authMethod,
            out UserInfo userInfo,
            out Optional<IPelriLio> logUploadClient,
            out Func<IMetadataManager, LockManager, IxbeRex.Native.INativeOperations, IPathConverter, IFileSystemOperations, IPermissionsManager> permissionManagerFactory,
            out Func<Optional<IFeatureManager>, IResourceNameValidator> resourceNameValidatorFactory,
            out IAvailabilityTracker authAvailabilityTracker)
        {
            var s3Credentials = GetCredentials(options, organizationInfoProvider);

            // Only the region comes from the credentials; the other user fields are constants, and
            // both callbacks are no-op actions.
            userInfo = new UserInfo(s3Credentials.Region, Optional.empty<string>(), "ME", Functions.NO_OP_ACTION, Functions.NO_OP_ACTION);
            logUploadClient = Optional.empty<IPelriLio>();
            var provider = new S3StorageProvider(s3Credentials.BucketName, s3Credentials.AccessKey, s3Credentials.SecretKey, s3Credentials.Region);
            // The factory ignores all five of its inputs and builds a new S3PermissionsManager
            // over this same provider on each call.
            permissionManagerFactory = (metadataManager, lockManager, nativeOperations, pathConverter, fileSystemOperations) => new S3PermissionsManager(provider);
            resourceNameValidatorFactory = (featureManager) => new S3ResourceNameValidator();
            // The tracker is built from an empty set of unavailable reasons.
            authAvailabilityTracker = new StaticAvailabilityTracker(new UnavailableReason[0]);

            return provider;
        }

        internal S3CredentialInfo GetCredentials(Options options, Optional<IOrganizationInfoProvider> organizationInfoProvider)
        {
            // Any single null or empty setting triggers the fallback. For example, a set access
            // key, secret and bucket with an empty region still fetch everything from the
            // organization provider and ignore the three given values.
            if(string.IsNullOrEmpty(options.S3AccessKey) ||
               string.IsNullOrEmpty(options.S3SecretKey) ||
               string.IsNullOrEmpty(options.S3BucketName) ||
               string.IsNullOrEmpty(options.S3Region))
            {
                // .Result blocks the calling thread until the async lookup finishes, and any
                // failure surfaces wrapped in an AggregateException.
                return organizationInfoProvider.Value.GetS3InfoAsync().Result;
            }

            return new S3CredentialInfo(options.S3AccessKey, options.S3SecretKey, options.S3BucketName, options.S3Region);
        }
    }
}
