using System;
using System.Collections.Generic;
using System.Linq;
using IxbeRex.Metrics;
using IxbeRex.SystemProperties;
using Xunit;

namespace WorkDrive.Tests.Core
{
    public class MetricsTest
    {
        private class RecordingRecorder : IRecorder
        {
            public readonly List<IList<Metric>> Batches = new List<IList<Metric>>();
            public void Record(IList<Metric> batch) => Batches.Add(batch);
            public void Record(MetricsCircularBuffer.MetricsBlock block) { }
        }

        [Fact]
        public void InstrumentedFailureIsCountedAndRethrownAndReportHandsPriorityMetricsFirst()
        {
            var recorder = new RecordingRecorder();
            var reporter = new MetricsReporter("WorkDrive", "1.0", "os", "4.8", SystemType.PC, recorder);
            var report = reporter.CreateReport("Upload");
            report.Properties["file"] = "a.txt";

            Assert.Equal(7, report.Instrument("remote", () => 7));
            Assert.Throws<InvalidOperationException>(() => report.Instrument("remote", () => throw new InvalidOperationException()));
            report.AddPriorityCount("Users", 1);
            reporter.Report();

            var metrics = recorder.Batches.Single();
            Assert.Equal(new[] { "Users", "remote.Success", "remote", "remote.Failure", "remote" }, metrics.Select(m => m.MetricName));
            var failure = metrics.Single(m => m.MetricName == "remote.Failure");
            Assert.Equal("InvalidOperationException", failure.Properties["cause"]);
            Assert.Equal("a.txt", failure.Properties["file"]);
            Assert.Equal("Upload", failure.Dimensions.MethodName);

            reporter.Report();
            Assert.Single(recorder.Batches);
        }

        [Fact]
        public void PendingMetricsAreTrimmedOnlyWhenLimited()
        {
            var recorder = new RecordingRecorder();
            var reporter = new MetricsReporter("", "", "", "", SystemType.PC, recorder);
            for (int i = 0; i < MetricsReporter.MAXIMUM_PENDING_ENTRIES + 5; i++)
            {
                reporter.RecordCount("m", "c" + i, 1);
            }
            reporter.RecordPriorityCount("m", "p", 1);

            reporter.TrimPendingMetrics();
            reporter.SetLimitMaximumPendingEntries(true);
            reporter.TrimPendingMetrics();
            reporter.Report();

            var names = recorder.Batches.Single().Select(m => m.MetricName).ToList();
            Assert.Equal(MetricsReporter.MAXIMUM_PENDING_ENTRIES + 1, names.Count);
            Assert.Equal("p", names[0]);
            Assert.Equal("c5", names[1]);
        }
    }
}
