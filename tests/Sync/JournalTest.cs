using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxbeRex.Metrics;
using IxbeRex.SystemProperties;
using RenvaLia.Data;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Journal;
using RenvaLia.Reference;
using RenvaLia.Sync;
using Xunit;

namespace WorkDrive.Tests.Sync
{
    public class JournalTest : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "journal-test-" + Guid.NewGuid());
        private readonly IMetricsReporter reporter = new MetricsReporter("", "", "", "", SystemType.PC, new NullRecorder());
        private readonly long start = DateTime.Now.AddMinutes(-1).Ticks;

        public JournalTest()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        internal static IFeatureManager Features(params FeatureName[] enabled)
        {
            var featureManager = new FeatureManager(TimeSpan.FromHours(1),
                new MetricsReporter("", "", "", "", SystemType.PC, new NullRecorder()),
                new StaticFeatureFetcher(enabled.ToDictionary(f => f, f => true)));
            featureManager.Initialize();
            return featureManager;
        }

        internal static string Doc(string name)
        {
            return Path.Combine(IxbeRex.Constants.MY_DOCUMENTS_PATH, name);
        }

        private JournalEntry Entry(int second, Actions action, string path, long? fileId)
        {
            return new JournalEntry(start + TimeSpan.FromSeconds(second).Ticks, reporter.CreateReport("test"), fileId, action,
                path, FileAttributes.Normal);
        }

        private static IJournal Open(ISqliteDatabaseProvider provider, IFeatureManager features, JournalChangeReferenceManager references)
        {
            var journal = new DedupingJournal(100, features, () => new DirectSqliteJournal(provider, false), new NullRecorderReporter());
            journal.EntryAddedEvent += references.EntryAddedEventHandler;
            journal.EntryCompletedEvent += references.EntryCompletedEventHandler;
            return journal;
        }

        private class NullRecorderReporter : MetricsReporter
        {
            public NullRecorderReporter() : base("", "", "", "", SystemType.PC, new NullRecorder()) { }
        }

        [Fact]
        public void KeptEntriesAreReadOptimizedProcessedAndRemoved()
        {
            var features = Features(FeatureName.UseDedupingJournal, FeatureName.PerformCreateDeleteOptimization);
            var provider = DatabaseProviderFactory.CreateJournalDbProvider(Path.Combine(folder, "journal.sqlite"));

            IJournal journal = Open(provider, features, new JournalChangeReferenceManager());
            Assert.True(journal.AddEntry(Entry(0, Actions.Create, Doc("tmp.txt"), 1)));
            Assert.True(journal.AddEntry(Entry(1, Actions.Delete, Doc("tmp.txt"), null)));
            Assert.True(journal.AddEntry(Entry(2, Actions.Update, Doc("old.txt"), 3)));
            Assert.False(journal.AddEntry(Entry(3, Actions.Update, Doc("old.txt"), 3)));
            journal.Dispose();

            var references = new JournalChangeReferenceManager();
            journal = Open(provider, features, references);
            foreach (var entry in journal.GetAllEntries())
            {
                references.EntryAddedEventHandler(entry);
            }
            Assert.True(journal.AddEntry(Entry(4, Actions.Update, Doc("old.txt"), 3)));
            Assert.True(journal.AddEntry(Entry(5, Actions.Create, Doc("new.txt"), 4)));
            Assert.Equal(5, journal.GetAllEntries().Count);
            Assert.False(references.ExecuteUnlessIsReferenced(Doc("new.txt"), () => { }));

            var processor = new RecordingProcessor();
            var reader = new JournalReader(journal, JournalReaderFactory.CreateOptimizers(true, features), processor, features,
                reporter, new AlwaysAvailable(), NullJournalReaderResultHandler.Instance);
            reader.ReadAll();

            var processed = processor.Received.Where(e => e.Entry.Action != Actions.NoOp).Select(e => e.Entry.Action + " " + e.Entry.CurrentPath);
            Assert.Equal(new[] { "Update " + Doc("old.txt"), "Create " + Doc("new.txt") }, processed);
            Assert.Equal(Actions.NoOp, processor.Received[0].Entry.Action);
            Assert.True(journal.IsEmpty());
            Assert.True(references.ExecuteUnlessIsReferenced(Doc("new.txt"), () => { }));
            Assert.True(new DirectSqliteJournal(provider, false).IsEmpty());
        }
    }
}
