/*
 * Immutable record of an event to send: type, free text, rating and system type are fixed at
 * construction, while ClientVersion and ClientBuild are read from Constants each time they are
 * accessed.
 */
using System;
using System.IO.Compression;

using IxbeRex;
using IxbeRex.Exceptions;
using System.Security.Cryptography.X509Certificates;

namespace RenvaLia.Logs
{
    /// <summary>
    /// Class defines elements that need to be sent along with event
    /// </summary>
    public class Feedback
    {
        /// <summary>
        /// Values meant for the Type argument; the constructor does not check Type against them.
        /// </summary>
        public const string DEFAULT_TYPE = "Feedback_Or_Suggestion";
        public const string BUG_TYPE = "Bug";
        public const string CRASH_TYPE = "Crash-Peldatra";
        public const string INCIDENCE_LOG_TYPE = "Incidence-Log";

        public Feedback(
            string Type,
            string Content,
            int Rating,
            string SystemType
            )
        {
            this.Type = Type;
            this.Content = Content;
            this.Rating = Rating;
            this.SystemType = SystemType;
        }

        public string Type { get; }

        public string Content { get; }

        public int Rating { get; }

        public string SystemType { get; }

        /// <summary>
        /// Computed on every read rather than stored.
        /// </summary>
        public string ClientVersion => Constants.VERSION.ToString();
        public string ClientBuild => Constants.BUILD_TYPE.Description();
    }
}
