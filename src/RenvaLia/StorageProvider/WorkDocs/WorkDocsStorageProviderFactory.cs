using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon.Runtime;
using RenvaLia.Cache;
using RenvaLia.Discovery;
using RenvaLia.FeatureManager;
using RenvaLia.FileSystem;
using RenvaLia.Native;
using RenvaLia.Models;
using RenvaLia.Settings;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.StorageProvider.WorkDocs.Exceptions;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Settings;
using IxbeRex.User;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.StorageProvider.WorkDocs
{
    /// <summary>
    /// Signs the user in to WorkDocs (or reuses the persisted tokens of an earlier sign-in) and creates the
    /// WorkDocs storage provider bound to the user.
    /// </summary>
    public class WorkDocsStorageProviderFactory : IStorageProviderFactory
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDocsStorageProviderFactory));

        /// <summary>
        /// Resource names may not hold any of " * / : &lt; &gt; ? \ |.
        /// </summary>
        internal const string ALLOWED_RESOURCE_NAME_PATTERN = "^[^\"*/:<>?\\\\|]+$";

        // An access token is used until shortly before it expires
        private static readonly TimeSpan ACCESS_TOKEN_EXPIRY_MARGIN = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ACCESS_TOKEN_CACHE_DURATION = TimeSpan.FromMinutes(30);

        private readonly string userAgent;
        private readonly IMetricsReporter metricsReporter;
        private readonly IUserSecrets userSecrets;

        public IFeatureManager FeatureManager { private get; set; }

        public WorkDocsStorageProviderFactory(string userAgent, IMetricsReporter metricsReporter)
            : this(userAgent, metricsReporter, new CryptoUserSettings(new Crypto()))
        {
        }

        internal WorkDocsStorageProviderFactory(string userAgent, IMetricsReporter metricsReporter, IUserSecrets userSecrets)
        {
            this.userAgent = userAgent;
            this.metricsReporter = metricsReporter;
            this.userSecrets = userSecrets;
        }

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
            List<IAuthCodeProvider> authCodeProviders = new List<IAuthCodeProvider>();
            if (!string.IsNullOrEmpty(options.OAuthCode))
            {
                authCodeProviders.Add(new StaticAuthCodeProvider(options.OAuthCode));
            }
            List<IRefreshTokenProvider> refreshTokenProviders = new List<IRefreshTokenProvider>();
            if (authMethod == AuthMethod.LoginV2)
            {
                refreshTokenProviders.AddRange(additionalRefreshTokenProviders);
            }
            else
            {
                authCodeProviders.AddRange(additionalAuthCodeProviders);
            }

            OrganizationInfo orgInfo;
            IAuthClient authClient;
            PersistedAuthSecrets secrets = userSecrets.FetchAuthSecrets();
            while (true)
            {
                orgInfo = FetchOrganizationInfo(organizationInfoProvider.Value, availabilitytracker);
                authClient = new WorkDocsApiClient(PelriLioClient.GetServiceUrl(orgInfo.Region), userAgent);
                if (secrets != null)
                {
                    break;
                }
                RefreshWithAuthCodeResponse signIn = SignIn(orgInfo, authClient, authCodeProviders, refreshTokenProviders);
                if (signIn != null)
                {
                    userSecrets.PersistAuthSecrets(new PersistedAuthSecrets(signIn));
                    secrets = userSecrets.FetchAuthSecrets();
                    LOG.Info("WorkDocs.Auth - Signed in: user='" + secrets.User.Id + "'");
                    break;
                }
                // The providers answer empty while the drive is unavailable, or when the user asks to change the site
                if (!availabilitytracker.IsAvailableExcept(UnavailableReason.UNAUTHENTICATED))
                {
                    throw new NoNetworkAvailableException();
                }
                if (authCodeProviders.Count + refreshTokenProviders.Count == 0)
                {
                    throw new InvalidCredentialsException("No sign-in for organization '" + orgInfo.OrganizationName + "'");
                }
                LOG.Info("WorkDocs.Auth - No sign-in for organization '" + orgInfo.OrganizationName + "', asking for the organization again");
            }
            AppSettings.SiteId = orgInfo.OrganizationName;
            AppSettings.Region = orgInfo.Region.SystemName;

            AuthAvailabilityTracker authTracker = new AuthAvailabilityTracker();
            CachedEntity<Task<string>> accessToken = new CachedEntity<Task<string>>(ACCESS_TOKEN_CACHE_DURATION,
                previous => Task.Run(() => FetchAccessToken(authClient, authTracker, previous == null)));
            IAccessTokenProvider accessTokenProvider = new DefaultAccessTokenProvider(accessToken);

            PelriLioClient client = new PelriLioClient(accessTokenProvider, new AnonymousBELLATIACredentials(),
                orgInfo.Region, availabilitytracker);
            WorkDocsStorageProvider provider = new WorkDocsStorageProvider(secrets.User.Id, orgInfo.Region, client,
                metricsReporter, availabilitytracker);
            if (FeatureManager != null)
            {
                provider.FeatureManager = FeatureManager;
            }

            userInfo = new UserInfo(orgInfo.Region, Optional.Of(orgInfo.OrganizationName), secrets.User.Id,
                accessTokenProvider.Invalidate, userSecrets.ResetAuthSecrets);
            logUploadClient = Optional.Of<IPelriLio>(client);
            permissionManagerFactory = (metadataManager, lockManager, nativeOperations, pathConverter, fileSystemOperations) =>
                new WorkDocsPermissionsManager(provider, metadataManager, lockManager, nativeOperations, pathConverter,
                    fileSystemOperations);
            resourceNameValidatorFactory = featureManager => new WorkDocsResourceNameValidator(ALLOWED_RESOURCE_NAME_PATTERN,
                codePoint => codePoint >= 0x20 && codePoint <= 0x202D || codePoint >= 0x202F, featureManager);
            authAvailabilityTracker = authTracker;
            return provider;
        }

        /// <summary>
        /// The organization of the provider; a lookup that fails for want of a network throws
        /// <see cref="NoNetworkAvailableException"/>.
        /// </summary>
        private static OrganizationInfo FetchOrganizationInfo(IOrganizationInfoProvider provider, IAvailabilityTracker availabilityTracker)
        {
            try
            {
                return provider.GetOrganizationInfoAsync().Result;
            }
            catch (Exception e) when (!availabilityTracker.IsAvailableExcept(UnavailableReason.UNAUTHENTICATED) || IsConnectFailure(e))
            {
                LOG.Warn("WorkDocs.Auth - The organization lookup failed for want of a network", e);
                throw new NoNetworkAvailableException();
            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException)
            {
                // The user closed the organization window: a cancel, as from the login window
                throw new AggregateException(new LoginCanceledException("Login canceled", e.InnerException));
            }
        }

        private static bool IsConnectFailure(Exception e)
        {
            for (Exception cause = e; cause != null; cause = cause.InnerException)
            {
                if (cause is WebException webException && (webException.Status == WebExceptionStatus.ConnectFailure
                    || webException.Status == WebExceptionStatus.NameResolutionFailure))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the providers in turn until one signs the user in: the auth code providers, whose code the token
        /// service exchanges for tokens, then the refresh token providers.
        /// </summary>
        /// <returns>the tokens of the sign-in; null when every provider answered empty</returns>
        /// <exception cref="AggregateException">of <see cref="LoginCanceledException"/>, when the user closed the login
        /// window (as an awaited task's Result hands it on)</exception>
        private static RefreshWithAuthCodeResponse SignIn(OrganizationInfo orgInfo, IAuthClient authClient,
            List<IAuthCodeProvider> authCodeProviders, List<IRefreshTokenProvider> refreshTokenProviders)
        {
            try
            {
                foreach (IAuthCodeProvider authCodeProvider in authCodeProviders)
                {
                    Optional<string> authCode = authCodeProvider.AcquireAuthToken(orgInfo);
                    if (authCode.HasValue)
                    {
                        return authClient.RefreshWithAuthCode(authCode.Value);
                    }
                }
                foreach (IRefreshTokenProvider refreshTokenProvider in refreshTokenProviders)
                {
                    Optional<RefreshWithAuthCodeResponse> response = refreshTokenProvider.AcquireRefreshToken(orgInfo);
                    if (response.HasValue)
                    {
                        return response.Value;
                    }
                }
            }
            catch (LoginCanceledException e)
            {
                throw new AggregateException(e);
            }
            finally
            {
                authCodeProviders.ForEach(p => p.Dismiss());
                refreshTokenProviders.ForEach(p => p.Dismiss());
            }
            return null;
        }

        /// <summary>
        /// The persisted access token while it is valid; else a new one for the persisted refresh token, persisted
        /// in turn. A refused refresh token signs the user out.
        /// </summary>
        private string FetchAccessToken(IAuthClient authClient, AuthAvailabilityTracker authTracker, bool mayUsePersisted)
        {
            PersistedAuthSecrets secrets = userSecrets.FetchAuthSecrets();
            if (secrets == null)
            {
                authTracker.SetAuthenticated(false);
                throw new InvalidCredentialsException("WorkDocs.Auth - Not signed in");
            }
            if (mayUsePersisted && secrets.ExpirationDateTime.ToUniversalTime() - ACCESS_TOKEN_EXPIRY_MARGIN > DateTime.UtcNow)
            {
                authTracker.SetAuthenticated(true);
                return secrets.AccessToken;
            }
            RefreshResponse refreshed;
            try
            {
                refreshed = authClient.RefreshWithRefreshToken(secrets.RefreshToken);
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                LOG.Warn("WorkDocs.Auth - The refresh token was refused, signing out", e);
                userSecrets.ResetAuthSecrets();
                authTracker.SetAuthenticated(false);
                throw new InvalidCredentialsException("WorkDocs.Auth - The refresh token was refused");
            }
            userSecrets.PersistAuthSecrets(new PersistedAuthSecrets(secrets.User.Id,
                refreshed.RefreshToken ?? secrets.RefreshToken, refreshed.AccessToken, refreshed.ExpirationDateTime));
            authTracker.SetAuthenticated(true);
            return refreshed.AccessToken;
        }

        /// <summary>
        /// Unavailable while the user is not signed in.
        /// </summary>
        private class AuthAvailabilityTracker : AbstractAvailabilityTracker
        {
            public void SetAuthenticated(bool authenticated)
            {
                Update(authenticated ? AVAILABLE : ImmutableHashSet.Create(UnavailableReason.UNAUTHENTICATED));
            }
        }
    }
}
