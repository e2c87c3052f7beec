using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeLor;
using EvmeLor.SystemCases;
using WorkDrive.Tests.StorageProvider;
using Xunit;

namespace WorkDrive.Tests.Client
{
    /// <summary>
    /// The benchmark verbs of the drive client, as its Main sets them up (WorkDriveClient.SetupBenchmark) with
    /// --no-launch-drive, on a folder standing for the mounted drive.
    /// </summary>
    [Collection(StoreFixture.COLLECTION)]
    public class BenchmarkVerbsTest : IDisposable
    {
        private readonly string drive = Path.Combine(Path.GetTempPath(), "workdrive-benchmark-" + Guid.NewGuid().ToString("N"));
        private readonly string output;

        public BenchmarkVerbsTest()
        {
            output = Path.Combine(drive, "reports");
            Benchmark.DriveMyDocumentPath = Directory.CreateDirectory(Path.Combine(drive, "My Documents")).FullName;
            Benchmark.DriveSharedWithMePath = Directory.CreateDirectory(Path.Combine(drive, "Shared With Me")).FullName;
            ((BenchmarkExecutor)Benchmark.DefaultExecutor).ExitWhenBenchmarkCaseCompleted = false;
        }

        public void Dispose()
        {
            Directory.Delete(drive, true);
        }

        [Theory]
        [InlineData("benchmark-enumerate-folder", "Get files and folders", "")]
        [InlineData("benchmark-write-file", "Write", "--char-count 1000")]
        [InlineData("benchmark-copy-folder", "CopyDirectory", "--generate-file 3 --generate-size 100")]
        [InlineData("benchmark-copy-folder", "CopyDirectory", "--generate-file 3 --generate-size 100 --target-folder {drive}")]
        public void AVerbRunsItsCaseOnTheDriveAndWritesItsMeasurementsAndStatistics(string verb, string measured, string options)
        {
            File.WriteAllText(Path.Combine(Benchmark.DriveSharedWithMePath, "shared.txt"), "shared");
            string[] args = new[] { verb, "--no-launch-drive", "--no-reference", "--output-folder", output, "--upload-metric", "Case",
                    "--source-folder", Path.Combine(drive, "source"), "--next-target-folder", Path.Combine(drive, "back") }
                .Concat(options.Replace("{drive}", drive).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            var metrics = new List<string>();
            Benchmark.DefaultExecutor.BenchmarkMetricAdded = (name, method, duration, properties) => metrics.Add(name);

            BenchmarkSetup.Instance.Setup(args, out bool actsLikeExplorer);

            Assert.False(actsLikeExplorer);
            Assert.Empty(Benchmark.DefaultExecutor.BenchmarkCases);
            string measurements = File.ReadAllText(Directory.GetFiles(output, "*_Measurements*.csv").Single());
            Assert.StartsWith("MetricName, Value, Unit", measurements);
            Assert.Contains(measured, measurements);
            Assert.NotEmpty(File.ReadAllText(Directory.GetFiles(output, "*_Stats.csv").Single()));
            Assert.DoesNotContain("failed", File.ReadAllText(Directory.GetFiles(output, "*_Log*.txt").Single()), StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Benchmark.Case", metrics);
            Assert.Empty(Directory.GetFileSystemEntries(Benchmark.DriveMyDocumentPath));
        }

        [Fact]
        public void TheVerbsParseTheirOptionsAndOtherArgumentsAreNotABenchmark()
        {
            var parsed = new CommandLine.Parser(settings => settings.IgnoreUnknownArguments = true).ParseArguments(
                new[] { "benchmark-write-file", "--path", "W:\\f.txt", "--chunk-size", "16", "--char-count", "64", "--siteId", "acme" },
                typeof(EnumerateFolderCase), typeof(WriteFileCase), typeof(CopyFolderCase)) as CommandLine.Parsed<object>;
            var writeFile = Assert.IsType<WriteFileCase>(parsed.Value);
            Assert.Equal("W:\\f.txt", writeFile.FullFilePath);
            Assert.Equal(16, writeFile.ChunkSize);
            Assert.Equal(64, writeFile.CharCount);

            BenchmarkSetup.Instance.Setup(new[] { "--siteId", "acme", "--driveLetter", "X" }, out bool actsLikeExplorer);
            Assert.False(actsLikeExplorer);
            Assert.Empty(Benchmark.DefaultExecutor.BenchmarkCases);
        }
    }
}
