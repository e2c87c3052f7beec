using System;
using System.IO;
using System.Linq;
using System.Net;
using IxbeRex.Metrics;
using IxbeRex.SystemProperties;
using IxbeRex.Util;
using Microsoft.Data.Sqlite;
using RenvaLia.Data.Exceptions;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Logs;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using Xunit;

namespace WorkDrive.Tests.Sync
{
    public class JournalFailureTest
    {
        private readonly IMetricsReporter reporter = new MetricsReporter("", "", "", "", SystemType.PC, new NullRecorder());

        public static TheoryData<Exception, PermissionMode, bool> Failures => new TheoryData<Exception, PermissionMode, bool>
        {
            { new SqliteException("disk I/O error", 10), PermissionMode.READ_ONLY, false },
            { new WebException("timed out", WebExceptionStatus.Timeout), PermissionMode.READ_WRITE, false },
            { new SqliteDatabaseFileNotFoundException("gone", new Exception()), PermissionMode.READ_WRITE, true }
        };

        [Theory]
        [MemberData(nameof(Failures))]
        public void ProcessingFailureIsClassifiedAndActedOn(Exception failure, PermissionMode mode, bool propagated)
        {
            var features = JournalTest.Features(FeatureName.JournalReaderResultHandlerEnabled);
            var permissions = new EnhancedPermissionsManager(features, new AllowAll());
            var incidenceLogManager = new IncidenceLogManager(SystemType.PC, "", "", StorageProviderType.WorkDocs,
                Path.GetTempFileName(), _ => { }, _ => { }, null);
            var handler = new JournalReaderResultHandler(features, permissions, incidenceLogManager);
            var handlerEvents = new Recorder<JournalHandlerStatus>();
            handler.Subscribe(handlerEvents);

            var journal = new InMemoryJournal();
            journal.AddEntry(new JournalEntry(reporter.CreateReport("test"), 1, Actions.Update, JournalTest.Doc("a.txt"), FileAttributes.Normal));
            var processor = new RecordingProcessor { OnBatch = batch => throw failure };
            var reader = new JournalReader(journal, JournalReaderFactory.CreateOptimizers(true, features), processor, features,
                reporter, new AlwaysAvailable(), handler);
            var readerEvents = new Recorder<JournalQueueStatus>();
            reader.Subscribe(readerEvents);

            if (propagated)
            {
                Assert.Same(failure, Assert.Throws<IxbeRex.Exceptions.JournalProcessingException>(() => reader.ReadAll()).InnerException);
            }
            else
            {
                reader.ReadAll();
            }

            Assert.Equal(mode, permissions.PermissionMode);
            Assert.Equal(mode == PermissionMode.READ_WRITE, permissions.IsActionAllowed(Actions.Create, JournalTest.Doc("b.txt"), null,
                Optional.Empty<string>(), reporter.CreateReport("test")));
            Assert.Equal(mode == PermissionMode.READ_ONLY, handlerEvents.Events.Any(e => e.JournalHandler.EventType == JournalEventType.JournalError));
            Assert.Equal(mode == PermissionMode.READ_ONLY, readerEvents.Events.Last().State == DriveState.Error);
            Assert.False(journal.IsEmpty());

            if (mode == PermissionMode.READ_ONLY)
            {
                processor.OnBatch = batch => { };
                reader.ReadAll();
                Assert.Equal(PermissionMode.READ_WRITE, permissions.PermissionMode);
                Assert.Equal(JournalFailureReasonCategory.JournalFailuresCleared, handlerEvents.Events.Last().JournalHandler.FailureReasonCategory);
                Assert.True(journal.IsEmpty());
            }
        }
    }
}
