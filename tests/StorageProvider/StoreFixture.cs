using System;
using System.Collections.Generic;
using System.IO;
using Amazon;
using Amazon.WorkDocs;
using PelriLioClient = RenvaLia.StorageProvider.WorkDocs.PelriLioClient;
using IxbeRex.Metrics;
using IxbeRex.Settings;
using IxbeRex.SystemProperties;
using IxbeRex.User;
using IxbeRex.Util;
using RenvaLia;
using RenvaLia.Discovery;
using RenvaLia.FeatureManager;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using RenvaLia.StorageProvider.WorkDocs.Auth;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using RenvaLia.Validator;
using Xunit;

namespace WorkDrive.Tests.StorageProvider
{
    /// <summary>
    /// Points the Amazon replacement at a fresh store folder and the WorkDocs service URL at the stand-in on this
    /// machine, for the tests of the collection.
    /// </summary>
    public class StoreFixture : IDisposable
    {
        public const string COLLECTION = "Amazon store";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "workdrive-store-" + Guid.NewGuid().ToString("N"));
        private readonly Random random = new Random(7);

        public readonly IMetricsReporter Metrics = new MetricsReporter("Tests", "1.0", "os", "4.8", SystemType.PC, new NullRecorder());

        public Func<Optional<IFeatureManager>, IResourceNameValidator> LastValidatorFactory { get; private set; }

        public StoreFixture()
        {
            Environment.SetEnvironmentVariable(StubStore.SETTING, Path.Combine(folder, "store"));
            Environment.SetEnvironmentVariable(PelriLioClient.SERVICE_URL_SETTING, ServiceStandIn.EnsureStarted());
        }

        public string NewSettingsFile()
        {
            return Path.Combine(folder, "settings-" + Guid.NewGuid().ToString("N") + ".json");
        }

        /// <summary>
        /// Creates the provider as WorkDriveFramework.Initialize does, for the organization "acme"; the user signs
        /// in with the authorization code given, if any.
        /// </summary>
        public IStorageProvider SignIn(string authCode, string settingsFile, out UserInfo userInfo)
        {
            return SignIn(authCode, settingsFile, new StaticAvailabilityTracker(), new StaticOrganizationInfoProvider("acme", new Directory()),
                new List<IRefreshTokenProvider>(), out userInfo);
        }

        /// <summary>
        /// Creates the provider as WorkDriveFramework.Initialize does, with the organization, the availability and the
        /// sign-in windows given.
        /// </summary>
        public IStorageProvider SignIn(string authCode, string settingsFile, IAvailabilityTracker availability,
            IOrganizationInfoProvider organization, List<IRefreshTokenProvider> signInWindows, out UserInfo userInfo)
        {
            AppSettings.Initialize(settingsFile);
            IStorageProvider provider = new WorkDocsStorageProviderFactory("Tests", Metrics).Create(null,
                new Options { OAuthCode = authCode }, availability, Optional.Of(organization),
                new List<IAuthCodeProvider>(), signInWindows, AuthMethod.LoginV2,
                out userInfo, out _, out _, out Func<Optional<IFeatureManager>, IResourceNameValidator> validatorFactory, out _);
            LastValidatorFactory = validatorFactory;
            return provider;
        }

        public byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            random.NextBytes(bytes);
            return bytes;
        }

        /// <returns>a file of the bytes, open for reading</returns>
        public FileStream TempFile(byte[] bytes)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, bytes);
            return File.OpenRead(path);
        }

        public void Dispose()
        {
            try
            {
                System.IO.Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Answers the discovery of an organization as the org's region.json would: the organization is in us-west-2.
        /// </summary>
        internal class Directory : IDiscoveryClient
        {
            public OrganizationInfo GetOrganizationInfo(string organizationName)
            {
                return new OrganizationInfo(organizationName, RegionEndpoint.USWest2,
                    OrganizationMetadataProvider.GetClientId(RegionEndpoint.USWest2),
                    OrganizationMetadataProvider.GetRedirectUrl(organizationName));
            }

            public RegistrationInfo GetRegistrationInfo(string registrationCode)
            {
                throw new NotSupportedException();
            }
        }
    }

    [CollectionDefinition(StoreFixture.COLLECTION)]
    public class StoreCollection : ICollectionFixture<StoreFixture>
    {
    }
}
