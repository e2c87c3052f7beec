/*
 * Reports the service unavailable, with reason KILLSWITCH, when the page at switchUrl reads
 * "stop". Each Check downloads the page synchronously with a new WebClient, so the calling thread
 * blocks for the whole download.
 */
using log4net;
using System;
using System.Net;
using System.Collections.Immutable;

namespace RenvaLia.Util.Net
{
    /// <summary>
    /// An {@link AvailabilityDecider} that disables (kill switch) the service via a page that an
    /// admin can set to "stop".
    /// </summary>
    class KillSwitchAvailabilityDecider : BinaryAvailabilityDecider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(KillSwitchAvailabilityDecider));

        private const string STOP_FLAG = "stop";
        private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromMinutes(15);
        internal const UnavailableReason REASON = UnavailableReason.KILLSWITCH;

        private readonly String switchUrl;

        public KillSwitchAvailabilityDecider(String switchUrl) : base(REASON)
        {
            this.switchUrl = switchUrl;
        }

        protected override bool IsAvailable()
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    String response = webClient.DownloadString(switchUrl);

                    // Case and surrounding whitespace are ignored, so a body of " STOP\n" also
                    // stops the service. Any other body keeps it available.
                    return !STOP_FLAG.Equals(response.ToLowerInvariant().Trim());
                }
            }
            catch (Exception)
            {
                // A failed download, such as an unreachable URL, counts as available, so the
                // switch takes effect only while the page can be read.
                return true;
            }
        }
    }
}
