/*
 * Lists build types, each tagged with a lowercase Description, such as prod for PROD.
 */
using System.ComponentModel;

namespace IxbeRex
{
    /// <summary>
    /// Build types enum.
    /// </summary>
    public enum BuildType
    {
        [Description("local")]
        LOCAL,
        [Description("alpha")]
        ALPHA,
        [Description("beta")]
        BETA,
        [Description("preview")]
        PREVIEW,
        [Description("prod")]
        PROD,
        /// <summary>
        /// UNKNOWN comes before PENTEST, so the underlying values run from LOCAL as 0 to PENTEST as
        /// 6.
        /// </summary>
        [Description("unknown")]
        UNKNOWN,
        [Description("pentest")]
        PENTEST
    }
}
