using System;
using System.Collections.Generic;
using RenvaLia.Cache;
using RenvaLia.FeatureManager;
using RenvaLia.FileSystem;
using RenvaLia.Native;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Util;
using RenvaLia.Validator;
using IxbeRex.User;
using IxbeRex.Util;

namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// Signs the user in and creates the storage provider bound to the user, with the parts that depend on it.
    /// </summary>
    public interface IStorageProviderFactory
    {
        IFeatureManager FeatureManager { set; }

        IStorageProvider Create(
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
            out IAvailabilityTracker authAvailabilityTracker);
    }
}
