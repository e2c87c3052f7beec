/*
 * No-op IJournalReaderResultHandler shared through the single static Instance. It reports failures
 * as not handled and ignores successes. Subscribers are never notified, and the drive is never
 * reported as read-only.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using RenvaLia.Util;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using RenvaLia.StatusMonitor;

namespace RenvaLia.Sync
{
    public class NullJournalReaderResultHandler : IJournalReaderResultHandler
    {
        public static NullJournalReaderResultHandler Instance { get; } = new NullJournalReaderResultHandler();
        
        /// <summary>
        /// The private constructor forces every caller to use Instance.
        /// </summary>
        private NullJournalReaderResultHandler()
        {
            // DO NOT Add Any Logic here.  Keep is simple!
        }

        [SuppressMessage("Similar code",
            "AvoidDuplicateCodeAnalyzer",
            Justification = "Implements the same interface, but not the same.")]
        public bool HandleFailure(MetricsReport report, Exception e, out JournalFailureBaseInfo handledFailureInfo)
        {
            // Callers see every failure as unhandled, and they get no failure info to act on.
            handledFailureInfo = null;
            return false;
        }
        
        [SuppressMessage("Similar code",
            "AvoidDuplicateCodeAnalyzer",
            Justification = "Implements the same interface, but not the same.")]
        public void HandleSuccess(MetricsReport report)
        {
            // Do Nothing
        }

        /// <summary>
        /// The observer is never called, and the returned Unsubscriber wraps an empty action.
        /// </summary>
        public IDisposable Subscribe(IObserver<JournalHandlerStatus> observer)
        {
            return new Unsubscriber(() =>
            {
            });
        }
        public bool IsDriveInReadOnlyMode()
        {
            return false;
        }
    }
}
