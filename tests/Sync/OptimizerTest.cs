using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxbeRex.Metrics;
using IxbeRex.SystemProperties;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Sync;
using Xunit;

namespace WorkDrive.Tests.Sync
{
    public class OptimizerTest
    {
        private readonly IMetricsReporter reporter = new MetricsReporter("", "", "", "", SystemType.PC, new NullRecorder());

        private OptimizedEntry Entry(Actions action, string path, long? fileId, string previousPath = null)
        {
            return new OptimizedEntry(new JournalEntry(reporter.CreateReport("test"), fileId, action, null,
                JournalTest.Doc(path), previousPath == null ? null : JournalTest.Doc(previousPath), FileAttributes.Normal));
        }

        private static IEnumerable<string> Optimize(Optimizer optimizer, params OptimizedEntry[] entries)
        {
            var batch = entries.ToList();
            optimizer.Optimize(batch, System.TimeSpan.Zero, null, false);
            return batch.Select(e => e.Entry.Action + " " + Path.GetFileName(e.Entry.CurrentPath) + " +" + e.ElidedEntries.Count);
        }

        [Fact]
        public void UpdatesAreCompactedOnlyWhileNothingElseTouchesThePath()
        {
            var consecutiveOnly = new CompactUpdatesOptimizer(JournalTest.Features());
            Assert.Equal(new[] { "Update a +1", "Update b +0", "Update a +0" }, Optimize(consecutiveOnly,
                Entry(Actions.Update, "a", 1), Entry(Actions.Update, "a", 1), Entry(Actions.Update, "b", 2), Entry(Actions.Update, "a", 1)));

            var nonConsecutive = new CompactUpdatesOptimizer(JournalTest.Features(FeatureName.PerformNonConsecutiveUpdatesEliding));
            Assert.Equal(new[] { "Update a +1", "Update b +0" }, Optimize(nonConsecutive,
                Entry(Actions.Update, "a", 1), Entry(Actions.Update, "b", 2), Entry(Actions.Update, "a", 1)));
            Assert.Equal(new[] { "Update a +0", "Move c +0", "Update a +0", "Update a +0" }, Optimize(nonConsecutive,
                Entry(Actions.Update, "a", 1), Entry(Actions.Move, "c", 1, "a"), Entry(Actions.Update, "a", 1), Entry(Actions.Update, "a", 3)));

            var intoCreate = new CompactCreatesAndUpdatesOptimizer(JournalTest.Features(FeatureName.PerformNonConsecutiveUpdatesEliding));
            Assert.Equal(new[] { "Create a +2", "Update b +0" }, Optimize(intoCreate,
                Entry(Actions.Create, "a", 1), Entry(Actions.Update, "a", 1), Entry(Actions.Update, "b", 2), Entry(Actions.Update, "a", 1)));
        }
    }
}
