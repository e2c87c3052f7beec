using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using IxbeRex.Metrics;
using IxbeRex.Util;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using RenvaLia.Util;

namespace WorkDrive.Tests.Sync
{
    /// <summary>
    /// Hands each batch to an action, then completes the entries, as a journal processor does.
    /// </summary>
    internal class RecordingProcessor : IJournalProcessor
    {
        public readonly List<OptimizedEntry> Received = new List<OptimizedEntry>();
        public Action<IList<OptimizedEntry>> OnBatch = batch => { };

        public void Process(IList<OptimizedEntry> entries, bool driveInReadOnlyMode, MetricsReport report)
        {
            OnBatch(entries);
            foreach (var entry in entries)
            {
                Received.Add(entry);
                entry.Complete();
            }
        }
    }

    internal class AlwaysAvailable : IAvailabilityTracker
    {
        public event OnStatusChange StatusChanged { add { } remove { } }
        public void Start() { }
        public bool IsAvailable() => true;
        public bool IsAvailableExcept(params UnavailableReason[] acceptableReasons) => true;
        public IImmutableSet<UnavailableReason> GetUnavailableReasons() => ImmutableHashSet<UnavailableReason>.Empty;
        public void Dispose() { }
    }

    internal class AllowAll : IPermissionsManager
    {
        public bool IsCreateInRootDisallowed(string relativePath) => false;

        public bool IsActionAllowed(Actions action, string relativePath, string newRelativePath, Optional<string> processName,
            MetricsReport metricsReport) => true;
    }

    internal class Recorder<T> : IObserver<T>
    {
        public readonly List<T> Events = new List<T>();
        public void OnNext(T value) => Events.Add(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
