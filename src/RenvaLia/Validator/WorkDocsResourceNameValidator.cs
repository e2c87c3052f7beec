using IxbeRex.Cache.Exceptions;
using IxbeRex.Metrics;
using System;
using System.IO;
using System.Text.RegularExpressions;
using IxbeRex.Util;
using log4net;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Validator
{
    /// <summary>
    /// Client side validtor for resource name containing invalid characters for WorkDocs,
    /// feature config for wd_resource_name_check and check config for wd_allowed_resource_name_regex
    /// have to be set for this validator.
    /// </summary>
    public class WorkDocsResourceNameValidator : IResourceNameValidator
    {
        private readonly Regex allowedResourceNamePatternRegex;
        private readonly Func<int, bool> unicodeCodePointRangeValidator;
        private readonly Optional<IFeatureManager> featureManager;

        public const string REGEX_VALIDATION_ERROR_METRIC = "RegexValidationError";
        public const string ALLOWED_CHARS_ERROR_METRIC = "AllowedCharsError";
        public const string ALLOWED_CHARS_VALIDATION_PREFIX_METRIC = "AllowedCharsValidation";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDocsResourceNameValidator));

        public WorkDocsResourceNameValidator(string allowedResourceNamePattern, Func<int, bool> unicodeCodePointRangeValidator, Optional<IFeatureManager> featureManager)
        {
            Objects.RequireNonEmpty(allowedResourceNamePattern);

            allowedResourceNamePatternRegex =
                new Regex(allowedResourceNamePattern,
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

             this.unicodeCodePointRangeValidator = unicodeCodePointRangeValidator;
             this.featureManager = featureManager;
        }

        /// <summary>
        /// Validate the resource name with a provided resource name pattern. ValidateAllowedChars
        /// and validate resource name against pattern.
        /// </summary>
        /// <param name="resourcePath">resource path</param>
        /// <param name="metricsReport">MetricsReport for publishing metrics</param>
        public virtual void ValidateResourceName(string resourcePath, MetricsReport metricsReport)
        {
            //Bail out if the feature is not enabled or restricted characters are not configured
            if (!featureManager.HasValue ||
                (!featureManager.Value.IsFeatureEnabled(FeatureName.PerformResourceNameValidation) &&
                    !featureManager.Value.IsFeatureEnabled(FeatureName.PerformAllowedCharsValidation))
               )
            {
                LOG.Info("Skipping resource name and allowed chars validation because features are not enabled");
                return;
            }

            string resourceName;
            try
            {
                Objects.RequireNonEmpty(resourcePath);
                resourceName = Path.GetFileName(resourcePath);
            }
            catch (ArgumentException ae)
            {
                metricsReport.AddCount(REGEX_VALIDATION_ERROR_METRIC, 1);
                throw new InvalidResourceNameException(resourcePath + " is invalid", ae);
            }

            if (featureManager.Value.IsFeatureEnabled(FeatureName.PerformAllowedCharsValidation) &&
                !ValidateAllowedChars(resourceName, metricsReport))
            {
                metricsReport.AddCount(ALLOWED_CHARS_ERROR_METRIC, 1);
                throw new InvalidResourceNameException(resourceName +
                                                       " must satisfy regular expression pattern: [ -\u202D\u202F-\uFFFF]+");
            }

            if (featureManager.Value.IsFeatureEnabled(FeatureName.PerformResourceNameValidation) &&
                !allowedResourceNamePatternRegex.IsMatch(resourceName))
            {
                metricsReport.AddCount(REGEX_VALIDATION_ERROR_METRIC, 1);
                throw new InvalidResourceNameException(resourceName +
                                                       " cannot include \" * / : < > ? \\ |");
            }
        }

        private bool ValidateAllowedChars(string resourceName, MetricsReport metricsReport)
        {
            try
            {
                for (int i = 0; i < resourceName.Length; i++)
                {
                    int unicodeCodePoint = char.ConvertToUtf32(resourceName, i);
                    if (!unicodeCodePointRangeValidator(unicodeCodePoint))
                    {
                        LOG.Info($"Invalid character with unicode code point: {unicodeCodePoint} " +
                                 $"found in resource name: " + resourceName);
                        return false;
                    }

                    if (char.IsSurrogatePair(resourceName, i))
                        i++;
                }

                return true;
            }
            catch (Exception e)
            {
                // log and move on
                LOG.Error("Error occurred while validating allowed chars", e);
                metricsReport.AddFailure(ALLOWED_CHARS_VALIDATION_PREFIX_METRIC, e);
                return true;
            }
        }
    }
}
