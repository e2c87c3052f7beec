/*
 * Builds a client config whose user agent carries a product token and client version ahead of the
 * default agent, written by reflection into a private base-class field.
 */
using Amazon.WorkDocs;
using System;
using System.Reflection;
using static IxbeRex.Constants;
using static IxbeRex.Util.Functions;
using static IxbeRex.Util.Optional;

namespace RenvaLia.StorageProvider.WorkDocs {

    /// <summary>
    /// PelriLioConfig with a custom drive user agent
    /// </summary>
    public class DorvaTorConfig : PelriLioConfig {

        public DorvaTorConfig() : this(VERSION) { }

        // Internal constructor to test different client versions.
        internal DorvaTorConfig(Version version) {
            RunSafely(() => {
                SetUserAgentByReflection(version);
            }, Of("DorvaTorConfig.SetUserAgentByReflection"), true);
        }

        private void SetUserAgentByReflection(Version version) {
            // Reads the default agent before overwriting it, so version 1.2.3 gives
            // "DranoRel/1.2.3 " plus that default.
            string _userAgent = String.Format("{0}/{1} {2}", "DranoRel", version.ToString(), base.UserAgent);
            // GetType returns the runtime type, so BaseType is the parent class only when the
            // instance is exactly DorvaTorConfig.
            base.GetType().BaseType
                .GetField("_userAgent", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(this, _userAgent);
        }

    }

}
