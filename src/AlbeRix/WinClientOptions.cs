/*
 * Holds the Windows client's command-line options on top of the shared Options base and fills in
 * values the arguments leave unset. The constructor rejects long path support when the supplied
 * decider reports it unavailable, and points the update appcast at a local file for local builds.
 * It then resolves the drive letter from the command line, then the installation settings, then
 * the stored user preference, and otherwise from the default constant's first character.
 */
using System;
using RenvaLia;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Util;
using IxbeRex;
using IxbeRex.Cache;
using IxbeRex.Settings;
using IxbeRex.Settings.Machine;
using CommandLine;
using log4net;
using WinClientCommon;
using WinClientCommon.InstallationSettings;

namespace AlbeRix
{
    public class WinClientOptions : Options
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WinClientOptions));
        
        /// <summary>
        /// Null means no letter was passed; the constructor replaces a missing or invalid letter
        /// through its fallback chain.
        /// </summary>
        [Option(longName: "driveLetter", Required = false, Default = null)]
        public char? DriveLetter { get; set; }

        [Option(longName: "volumeLabel", Required = false, Default = "WorkDocs")]
        public string VolumeLabel { get; set; }

        [Option(longName: "updateAppcastLocation", Required = false,
                Default = "https://updates.example/Windows/Updates.xml")]
        public string UpdateAppcastLocation { get; set; }

        #region constructors
        
        /// <summary>
        /// Passes the platform path-length constants and a decider that compares the runtime
        /// version constant to a fixed threshold; the internal overload takes these values
        /// directly.
        /// </summary>
        public WinClientOptions(string[] args, IInstallationSettings installationSettings)
            : this(args, installationSettings, () => WinClientConstants.DOT_NET_VERSION >= 394802, 
                  WinClientConstants.MAX_PATH_LENGTH, WinClientConstants.MAX_FOLDER_PATH_LENGTH, 
                  255u, WinClientConstants.PATH_LENGTH_EVAL_TYPE)
        {
        }

        /// <summary>
        /// Field initializers run before the base constructor call, so the validator is ready when
        /// the constructor body uses it.
        /// </summary>
        private IDriveLetterValidation defaultDriveLetterValidation = DefaultDriveLetterValidation.INSTANCE;

        internal WinClientOptions(string[] args, IInstallationSettings installationSettings,
                                  Func<bool> defaultLongPathSupportedDecider, uint defaultMaxPathLength, uint defaultMaxFolderPathLength,
                                  uint defaultMaxPathComponentLength, PathLengthEvalType defaultPathLengthEvalType) : 
            base(args, installationSettings, defaultLongPathSupportedDecider, defaultMaxPathLength, 
                defaultMaxFolderPathLength, defaultMaxPathComponentLength, defaultPathLengthEvalType)
        {
            // Construction fails when the long path feature is on but the decider reports it
            // unsupported.
            if (LongPathSupportedFeature.Value && !defaultLongPathSupportedDecider())
            {
                throw new ArgumentException("Long path support can't be enabled with a dotNet version lower than 4.6.2");
            }
            
            // Local builds always read updates from a fixed local file, overriding the option
            // value.
            if (Constants.BUILD_TYPE == BuildType.LOCAL)
            {
                UpdateAppcastLocation = @"file:///C:/WorkDrive/Updates/Updates.xml";
            }

            if (!DriveLetter.HasValue || !defaultDriveLetterValidation.IsValidDriveLetter(DriveLetter.ToString()))
            {               
                if (string.IsNullOrEmpty(installationSettings.DriveLetter) ||
                    !defaultDriveLetterValidation.IsValidDriveLetter(installationSettings.DriveLetter))
                {
                    // Reached only when both the option and the installation letter are unusable;
                    // with no valid stored preference either, the default is taken and the
                    // constructor returns early.
                    if (!AppSettings.UserDriveLetter.HasValue ||
                        !defaultDriveLetterValidation.IsValidDriveLetter(AppSettings.UserDriveLetter.Value.ToString()))
                    {
                        DriveLetter = WinClientConstants.DEFAULT_DRIVE_LETTER[0];
                        return;
                    }
                }

                // Use Installation setting drive letter (in case it is available and user has not set a preference)
                if (!string.IsNullOrEmpty(installationSettings.DriveLetter) &&
                    defaultDriveLetterValidation.IsValidDriveLetter(installationSettings.DriveLetter))
                {
                    // Only the first character is kept, and a valid installation letter wins over
                    // a stored user preference.
                    DriveLetter = installationSettings.DriveLetter[0];
                }
                // Otherwise, use the previously set user preference
                else if (AppSettings.UserDriveLetter.HasValue)
                {
                    if (defaultDriveLetterValidation.IsValidDriveLetter(AppSettings.UserDriveLetter.Value.ToString()))
                    {
                        DriveLetter = AppSettings.UserDriveLetter;
                    }
                }
            }
        }
        #endregion
    }
}
