/*
 * Benchmarks copying a folder tree from a source to a target, then onward to a next target, and
 * times deleting those copies. Setup fills in default paths, can replace the source with generated
 * test files (moving any existing folder aside), and can time a reference run whose results go
 * into a text message on the report. Run times the copies and deletes with the benchmark profiler
 * and adds each duration to the report as a metric. Cleanup deletes the generated source and moves
 * the backup back. CopyDirectory does the copying in both the reference run and the measured run,
 * adding folder, file and byte counts through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using System.IO;
using System.Diagnostics;

namespace EvmeLor.SystemCases {
    [Verb("benchmark-copy-folder", HelpText = "Copy a folder from source location to target, from target to next target, followed by delete the folder from target location.")]
    public class CopyFolderCase : BaseBenchmarkCase {
        /// <summary>
        /// Default size of each generated file, passed to WriteFileCase.GenerateString: 100 * 1024
        /// = 102,400.
        /// </summary>
        private const long DefaultGenerateSourceFileSize = 100 * 1024L;
        /// <summary>
        /// This value is both the option default and the property initializer, so files are
        /// generated unless the option is set to 0 or less.
        /// </summary>
        private const long DefaultGenerateSourceFileCount = 100;

        /// <summary>
        /// Backup path returned by GenerateTestFiles for the main source folder. It is null when
        /// generation is off or no folder existed at that path, and Cleanup moves it back over
        /// SourceFolder.
        /// </summary>
        private string _renamedSourceFolder;

        [Option("source-folder", HelpText = "Source folder full path.  Default is a temp folder in the temp path.")]
        public string SourceFolder { get; set; }

        [Option("target-folder", HelpText = "Target folder full path.  A new folder will be created here.  Default is a temp folder in Work Drive 'My Documents'.")]
        public string TargetFolder { get; set; }

        [Option("next-target-folder", HelpText = "The same folder will copy from target-folder back to this folder.  It tests the read performance from the target-folder.  Default is a temp folder in the temp path.")]
        public string NextTargetFolder { get; set; }

        [Option("no-recursive", HelpText = "To disable recursively copy sub-folders and files inside sub-folders.")]
        public bool DisableRecursive { get; set; }

        [Option("no-reference", HelpText = "To disable measuring a reference speed by copy folder to folder to reference-path.")]
        public bool DisableMeasureReference { get; set; }

        [Option("reference-source-folder", HelpText = "Set the reference source folder path.  It is used when measure reference is enabled.  If missing, it uses source-folder.")]
        public string ReferenceSourceFolder { get; set; }

        [Option("reference-target-folder", HelpText = "Set the reference target parent folder.  It is used when measure reference is enabled.  If missing, it uses source-folder.")]
        public string ReferenceTargetFolder { get; set; }

        [Option("reference-next-target-folder", HelpText = "Set the reference next target folder.  It is effective if next-target-folder is specified.  It copies the reference-target-folder to here.  If missing, it uses source-folder.")]
        public string ReferenceNextTargetFolder { get; set; }

        /// <summary>
        /// If positive, the source folder will be renamed and test files will be generated.
        /// </summary>
        [Option("generate-file", Default = DefaultGenerateSourceFileCount, HelpText = "Number of test files to generate in the source folder.  0 (default) means no test file generation.  If positive, the source folder will be renamed and before generating test files.")]
        public long GenerateSourceFileCount { get; set; } = DefaultGenerateSourceFileCount;

        /// <summary>
        /// The size of each file that will be generated in the source folder.
        /// </summary>
        [Option("generate-size", Default = DefaultGenerateSourceFileSize, HelpText = "When generating test files (generate-file > 0), it specifies the size of each test file in characters.")]
        public long GenerateSourceFileSize { get; set; } = DefaultGenerateSourceFileSize;


        /// <summary>
        /// Setup must complete before Run, which uses the paths chosen here and the generated
        /// source files.
        /// </summary>
        public override void Setup() {
            base.Setup();

            // Create temp folders for source and target paths.
            String folderName = "BenchmarkTestFolder-" + DateTime.Now.Ticks.ToString();
            if (String.IsNullOrEmpty(SourceFolder)) {
                SourceFolder = Path.Combine(Path.GetTempPath(), folderName);
            }
            if (String.IsNullOrEmpty(TargetFolder)) {
                // With no target given, the folder is created under Benchmark.DriveMyDocumentPath.
                TargetFolder = Benchmark.DriveMyDocumentPath;
            }
            // This line runs whether or not a target was supplied, so a user-given TargetFolder is
            // treated as a parent and the copy goes into a new timestamped subfolder. A user-given
            // SourceFolder or NextTargetFolder is used as-is.
            TargetFolder = Path.Combine(TargetFolder, folderName);
            if (String.IsNullOrEmpty(NextTargetFolder)) {
                NextTargetFolder = Path.Combine(Path.GetTempPath(), folderName + "-back");
            }

            // Generate test files in source folder.
            if (GenerateSourceFileCount > 0) {
                // Generation also applies to a user-supplied SourceFolder: its existing contents
                // are moved to a backup folder until Cleanup.
                _renamedSourceFolder = GenerateTestFiles(SourceFolder, GenerateSourceFileCount, GenerateSourceFileSize);
            }

            if (!DisableMeasureReference) {
                // The reference run comes after generation, so when it uses SourceFolder it copies
                // the same generated files that Run will copy.
                MeasureCopyReference();
            }
        }

        /// <summary>
        /// Times the same copy-and-delete sequence with plain Stopwatches, outside the benchmark
        /// metrics, and stores the results as Report.ReferenceMessage.
        /// </summary>
        private void MeasureCopyReference() {
            String sourceFolder = String.IsNullOrEmpty(ReferenceSourceFolder) ? SourceFolder : ReferenceSourceFolder;
            // Without a reference target, the copy goes to a sibling "<source>-reference".
            // Otherwise it goes to a timestamped subfolder of the given parent.
            String targetFolder = String.IsNullOrEmpty(ReferenceTargetFolder) ? sourceFolder + "-reference" : Path.Combine(ReferenceTargetFolder, "BenchmarkTestFolder-reference-" + DateTime.Now.Ticks.ToString());
            // The fallback always gives a non-empty path, so the next-target copy below runs on
            // every reference measurement.
            String nextTargetFolder = String.IsNullOrEmpty(ReferenceNextTargetFolder) ? sourceFolder + "-reference-next" : ReferenceNextTargetFolder;
            // True when no separate reference source is set. In that case Setup has already
            // generated and will restore the files, so this method leaves them alone.
            bool isUsingSource = sourceFolder.Equals(SourceFolder);

            // Delete the target folders if existing.
            if (targetFolder != null && Directory.Exists(targetFolder))
                Directory.Delete(targetFolder, true);
            if (nextTargetFolder != null && Directory.Exists(nextTargetFolder))
                Directory.Delete(nextTargetFolder, true);

            // Generate a new source folder in temp if needed.
            String renamedSourceFolder = null;
            if (!isUsingSource && GenerateSourceFileCount > 0) {
                // The reference source gets its own generated files, with any existing folder
                // moved aside and restored at the end of this method.
                renamedSourceFolder = GenerateTestFiles(sourceFolder, GenerateSourceFileCount, GenerateSourceFileSize);
            }

            // Start overall measurement.
            long dirCount = 0;
            // The counters are shared by both copies and never reset. After copying to the next
            // target they hold twice the tree's file count and bytes, for example 200 files for a
            // 100-file tree.
            long fileCount = 0;
            long fileBytes = 0;
            // The overall stopwatch covers both copies and both deletes, but not the restoring of
            // the source folder.
            Stopwatch sw = Stopwatch.StartNew();

            Stopwatch swPart = Stopwatch.StartNew();
            CopyDirectory(sourceFolder, targetFolder, !DisableRecursive, ref dirCount, ref fileCount, ref fileBytes);
            // Stopwatch ticks are multiplied by ProfilerMeasurement.NanosecondsPerTick to convert
            // them to nanoseconds.
            long copyNanoseconds = swPart.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            long copyNextNanoseconds = 0;
            long deleteNextNanoseconds = 0;
            if (!String.IsNullOrEmpty(nextTargetFolder)) {
                // Copy the folder from the target folder to the next target folder.
                swPart.Restart();
                CopyDirectory(targetFolder, nextTargetFolder, !DisableRecursive, ref dirCount, ref fileCount, ref fileBytes);
                copyNextNanoseconds = swPart.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

                // Delete the next target folder.
                swPart.Restart();
                Directory.Delete(nextTargetFolder, true);
                deleteNextNanoseconds = swPart.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;
            }

            // Delete the target folder.
            swPart.Restart();
            Directory.Delete(targetFolder, true);
            long deleteNanoseconds = swPart.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            // Stop overall measurement.
            long overallNanoseconds = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;

            // Delete the source folder if the sourceFolder and renamedSourceFolder do not point to SourceFolder.
            if (!isUsingSource && GenerateSourceFileCount > 0) {
                // The generated reference source is deleted first so the backup can be moved back
                // to the original path.
                Directory.Delete(sourceFolder, true);
                if (renamedSourceFolder != null) {
                    Directory.Move(renamedSourceFolder, sourceFolder);
                }
            }

            // Set measurement message in the report.
            Report.ReferenceMessage =
                $"Reference measurement: # of files: {fileCount}, total file bytes: {fileBytes:n0}, # of folders: {dirCount}, {Environment.NewLine}" +
                $"overall took {overallNanoseconds:n0} ns,{Environment.NewLine}" +
                $"copy folder from {sourceFolder} to {targetFolder} took {copyNanoseconds:n0} ns (speed: {(fileBytes * 1000 * 1000 * 1000L/copyNanoseconds):n0} B/s),{Environment.NewLine}" +
                ((copyNextNanoseconds > 0) ?
                $"copy next target folder from {targetFolder} to {nextTargetFolder} took {copyNextNanoseconds:n0} ns (speed: {(fileBytes * 1000 * 1000 * 1000L / copyNextNanoseconds):n0} B/s),{Environment.NewLine}" : String.Empty) +
                ((deleteNextNanoseconds > 0) ? $"delete next target folder in {nextTargetFolder} took {deleteNextNanoseconds:n0} ns{Environment.NewLine}" : String.Empty) +
                $"delete target folder in {targetFolder} took: {deleteNanoseconds:n0} ns.";
        }

        /// <summary>
        /// Each "using (profiler = ...)" reassigns profiler, and its DurationNanoseconds is read
        /// after the block disposes it, so each metric comes from the measurement just finished.
        /// </summary>
        public override void Run() {
            ProfilerMeasurement profiler;
            // The finally block deletes the target folder even when a copy or the next-target
            // steps throw, so no timestamped copy is left behind.
            try {
                // Copy the folder from source to target.
                long copyTotalFolderCount, copyTotalFileCount, copyTotalFileSize;
                using (profiler = Benchmark.Measure(
                    "SourceFolder", SourceFolder, "TargetFolder", TargetFolder, "DisableRecursive", DisableRecursive,
                    metricName: "CopyDirectory(Source->Target)")) {

                    // All three counters are zeroed before the copy because CopyDirectory only
                    // adds to them.
                    copyTotalFolderCount = copyTotalFileCount = copyTotalFileSize = 0;
                    CopyDirectory(SourceFolder, TargetFolder, !DisableRecursive, ref copyTotalFolderCount, ref copyTotalFileCount, ref copyTotalFileSize);
                    // The totals are recorded while the measurement is still open, so they are
                    // attached to it as parameters.
                    Profiler.UpdateParameters("totalFileCount", copyTotalFileCount, "totalFileSizeBytes", copyTotalFileSize, "totalFolderCount", copyTotalFolderCount);
                }
                // Integer division truncates to whole milliseconds. For example, 2,499,999 ns
                // becomes 2 ms.
                long copyDurationTotalMilliseconds = profiler.DurationNanoseconds / 1000 / 1000;
                // The metric name is UploadMetricName, or Name when that is null, plus a step
                // suffix. The same pattern gives _NextCopy, _NextDelete and _Delete.
                Report.AddMetric((UploadMetricName ?? Name) + "_Copy", TimeSpan.FromMilliseconds(copyDurationTotalMilliseconds), $"Copy folder from {SourceFolder} to {TargetFolder}");

                // If NextTarget folder is specified (Back), make another copy from the target folder to the next target folder.
                if (!String.IsNullOrEmpty(NextTargetFolder)) {
                    long backTotalFolderCount, backTotalFileCount, backTotalFileSize;
                    using (profiler = Benchmark.Measure(
                        "CopyFrom", TargetFolder, "CopyTo", NextTargetFolder, "DisableRecursive", DisableRecursive,
                        metricName: "CopyDirectory(Target->NextTarget)")) {

                        // These counters are separate from the first copy's, so each metric's
                        // parameters describe one pass only.
                        backTotalFolderCount = backTotalFileCount = backTotalFileSize = 0;
                        CopyDirectory(TargetFolder, NextTargetFolder, !DisableRecursive, ref backTotalFolderCount, ref backTotalFileCount, ref backTotalFileSize);
                        Profiler.UpdateParameters("totalFileCount", backTotalFileCount, "totalFileSizeBytes", backTotalFileSize, "totalFolderCount", backTotalFolderCount);
                    }
                    long backDurationTotalMilliseconds = profiler.DurationNanoseconds / 1000 / 1000;
                    Report.AddMetric((UploadMetricName ?? Name) + "_NextCopy", TimeSpan.FromMilliseconds(backDurationTotalMilliseconds), $"Copy folder from {TargetFolder} to {NextTargetFolder}");

                    using (profiler = Benchmark.Measure(
                        "DeleteFolder", NextTargetFolder,
                        metricName: "DeleteNextTargetFolder")) {
                        // The delete is inside the measured block, so its duration is what the
                        // _NextDelete metric reports.
                        Directory.Delete(NextTargetFolder, true);
                    }
                    long backDeleteDurationTotalMilliseconds = profiler.DurationNanoseconds / 1000 / 1000;
                    Report.AddMetric((UploadMetricName ?? Name) + "_NextDelete", TimeSpan.FromMilliseconds(backDeleteDurationTotalMilliseconds), $"Delete folder {NextTargetFolder}");
                }
            } finally {
                // Delete the target folder.
                using (profiler = Benchmark.Measure(
                    "DeleteFolder", TargetFolder,
                    metricName: "DeleteTargetFolder")) {
                    // The target is deleted recursively. This removes the timestamped subfolder
                    // created by the copy, not the parent the user supplied.
                    Directory.Delete(TargetFolder, true);
                }
                long deleteDurationTotalMilliseconds = profiler.DurationNanoseconds / 1000 / 1000;
                Report.AddMetric((UploadMetricName ?? Name) + "_Delete", TimeSpan.FromMilliseconds(deleteDurationTotalMilliseconds), $"Delete folder {TargetFolder}");
            }
        }

        /// <summary>
        /// Undoes Setup's generation: the generated source folder is deleted and any backup made by
        /// GenerateTestFiles is moved back to SourceFolder.
        /// </summary>
        public override void Cleanup() {
            base.Cleanup();

            // If we generated the test files in the source folder, delete the generated folder and rename the backup folder.
            if (GenerateSourceFileCount > 0 && SourceFolder != null) {
                // Deleting comes first because Directory.Move fails when the destination already
                // exists.
                Directory.Delete(SourceFolder, true);
                if (_renamedSourceFolder != null) {
                    Directory.Move(_renamedSourceFolder, SourceFolder);
                }
            }
        }

        /// <summary>
        /// Generate test files in the source folder. If the source folder exists, it is renamed to a new folder, and a new folder is created following by generating test files. The back folder is returned.
        /// </summary>
        /// <param name="sourceFolder">Full path to the source folder.</param>
        /// <param name="fileCount">Number of files to generate.</param>
        /// <param name="fileSize">The size of each generated file.</param>
        /// <returns>The backup folder path. If there is no backup, null or empty string is returned.</returns>
        private String GenerateTestFiles(String sourceFolder, long fileCount, long fileSize) {
            String backupSourceFolder = null;
            // One timestamp, to the second, names both the backup folder and the generated files.
            String dateTimeNowString = DateTime.Now.ToString("-yyyy-MM-dd_hh-mm-ss");
            if (Directory.Exists(sourceFolder)) {
                backupSourceFolder = sourceFolder + "-backup" + dateTimeNowString;
                // The existing folder is moved aside so the recreated folder holds only the
                // generated files.
                Directory.Move(sourceFolder, backupSourceFolder);
            }
            Directory.CreateDirectory(sourceFolder);

            // Generate each file at target folder.
            String fileContents = WriteFileCase.GenerateString(fileSize);
            String fileName = "TestFile" + dateTimeNowString;
            for (int i = 0; i < fileCount; i++) {
                // Files are named TestFile<stamp>-0 through TestFile<stamp>-(fileCount-1). A
                // fileCount of 0 or less creates an empty folder.
                File.WriteAllText(Path.Combine(sourceFolder, fileName + "-" + i.ToString()), fileContents);
            }

            // Null means no folder existed, so callers have nothing to move back.
            return backupSourceFolder;
        }

        /// <summary>
        /// Copies depth-first: it creates the target if needed, copies this folder's files, then
        /// recurses into each subfolder with a matching target path. Counts are added to the
        /// caller's variables. The root folder is not counted, so a root with two subfolders, each
        /// holding one subfolder, adds 4 to totalFolderCount.
        /// </summary>
        private void CopyDirectory(string sourcePath, string targetPath, bool recursive, ref long totalFolderCount, ref long totalFileCount, ref long totalFileSize) {
            using (Profiler.Measure("sourcePath", sourcePath, "targetPath", targetPath, "recursive", recursive)) {
                DirectoryInfo sourceFolder = new DirectoryInfo(sourcePath);

                // Create the target directory.
                if (!Directory.Exists(targetPath)) {
                    using (Profiler.Measure("targetPath", targetPath, methodName: "Directory.CreateDirectory")) {
                        Directory.CreateDirectory(targetPath);
                    }
                }

                // Copy files.
                FileInfo[] files;
                using (Profiler.Measure("sourceFolder", sourceFolder, methodName: "Directory.GetFiles")) {
                    files = sourceFolder.GetFiles();
                    Profiler.UpdateParameters("numOfFiles", files.Length);
                }
                // Files are counted before copying, so if a copy throws, the total already
                // includes the files not yet copied.
                totalFileCount += files.Length;
                using (Profiler.Measure("sourcePath", sourcePath, "targetPath", targetPath, methodName: "Copy Files")) {
                    // This per-folder total is only for this measurement's parameters. The running
                    // total across folders is kept in totalFileSize.
                    long totalFileSizeAtFolder = 0;
                    foreach (FileInfo file in files) {
                        long fileSize = file.Length;
                        totalFileSize += fileSize;
                        totalFileSizeAtFolder += fileSize;
                        string targetFilePath = Path.Combine(targetPath, file.Name);
                        using (Profiler.Measure("sourcePath", file.FullName, "targetPath", targetFilePath, "sizeInBytes", fileSize, methodName: "FileInfo.CopyTo")) {
                            // CopyTo without overwrite throws if the file exists, which is why
                            // callers copy into fresh or cleared folders.
                            file.CopyTo(targetFilePath);
                        }
                    }

                    Profiler.UpdateParameters("fileCount", files.Length, "totalFileSize", totalFileSizeAtFolder);
                }

                // Recursively copy the directory.
                if (recursive) {
                    // GetDirectories returns only immediate subfolders. Deeper levels are reached
                    // through the recursive calls below.
                    DirectoryInfo[] subFolders = sourceFolder.GetDirectories();
                    totalFolderCount += subFolders.Length;
                    foreach (DirectoryInfo subFolder in subFolders) {
                        CopyDirectory(subFolder.FullName, Path.Combine(targetPath, subFolder.Name), recursive, ref totalFolderCount, ref totalFileCount, ref totalFileSize);
                    }
                }
            }
        }
    }
}
