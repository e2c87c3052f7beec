/*
 * Benchmarks listing a folder's contents through System.IO. Options choose folders, files or both,
 * a search pattern, recursion, and whether to fetch FileSystemInfo details. Setup fills in the
 * default path and may time an unprofiled reference listing of a mapped local path; Run lists
 * FullFolderPath once. Both go through GetDirectoryContent, which stores its latest result in
 * DetailFolderContentResult or FolderContentResult, so after Setup those properties may hold the
 * reference listing until Run replaces it.
 */
using System;
using CommandLine;
using System.IO;
using System.Diagnostics;

namespace EvmeLor.SystemCases
{
    [Verb("benchmark-enumerate-folder", HelpText = "Enumerate a specific folder using a .NET System.IO.")]
    public class EnumerateFolderCase : BaseBenchmarkCase
    {
        [Option("path", HelpText = "Folder full path.  Default is 'W:\\Shared With Me'.")]
        public String FullFolderPath { get; set; }

        [Option("no-get-folders", HelpText = "To disable getting folders in the specified path.")]
        public bool DisableGetDirectories { get; set; }

        [Option("no-get-files", HelpText = "To disable getting files in the specified path.")]
        public bool DisableGetFiles { get; set; }

        [Option("recursive", HelpText = "To enable recursively enumerate sub-folders recursively.")]
        public bool IsRecursive { get; set; }

        [Option("detail", HelpText = "To enable getting details/properties for each file and folder, such as file size and attributes.")]
        public bool IsGetDetail { get; set; }

        [Option("pattern", HelpText = "Search pattern, such as 'test*.txt'.  Default is all files and folders.")]
        public String SearchPattern { get; set; }

        [Option("no-reference", HelpText = "To disable measuring a reference duration by enumerating a specific folder.  **WARNING**: Enumerating the reference folder may causes Windows to cache the folder content and alters the measurement.")]
        public bool DisableMeasureReference { get; set; }

        [Option("reference-path", HelpText = "Set the reference folder path.  It is used when measure reference is enabled.  Default is WorkDrive's mapped path in user profile.")]
        public String ReferenceFolderPath { get; set; }

        /// <summary>
        /// Set only in detail mode; each listing overwrites it, and when both listing kinds are
        /// disabled it keeps its previous value.
        /// </summary>
        public FileSystemInfo[] DetailFolderContentResult { get; protected set; }

        /// <summary>
        /// Holds path strings from the listings without detail, under the same overwrite rule.
        /// </summary>
        public String[] FolderContentResult { get; protected set; }



        public override void Setup() {
            base.Setup();

            // If full folder path is not specified, use WorkDrive 'Shared With Me' by default.
            if (String.IsNullOrEmpty(FullFolderPath)) {
                FullFolderPath = Benchmark.DriveSharedWithMePath;
            }

            if (!DisableMeasureReference) {
                // Assign the local mapped cloud file path if one is not specified.
                if (String.IsNullOrEmpty(ReferenceFolderPath) && !String.IsNullOrEmpty(Benchmark.DriveCachePath)) {
                    // The first three characters of FullFolderPath are dropped before joining, so
                    // W:\Shared With Me becomes <cache path>\Shared With Me; a path shorter than
                    // three characters makes Substring throw.
                    ReferenceFolderPath = Path.Combine(Benchmark.DriveCachePath, FullFolderPath.Substring(3));
                }

                // Measure the reference data.
                if (!String.IsNullOrEmpty(ReferenceFolderPath)) {
                    // Measure by enumerating the mapped local path.
                    Stopwatch sw = Stopwatch.StartNew();
                    // Uses the same flags and pattern as Run, and its listing lands in the result
                    // properties like any other call.
                    GetDirectoryContent(ReferenceFolderPath);
                    long durationNanoseconds = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;
                    Report.ReferenceMessage = $"Enumerate folder content in {ReferenceFolderPath} took {durationNanoseconds:n0} ns";
                }
            }
        }

        public override void Run() {
            // Run adds no timing of its own; only the profiler scopes inside GetDirectoryContent
            // measure it.
            GetDirectoryContent(FullFolderPath);
        }

        /// <summary>
        /// Picks one listing call from the flags: folders and files, folders only, files only, or
        /// nothing when both are disabled. Detail mode asks DirectoryInfo for FileSystemInfo
        /// objects; the other mode asks Directory for path strings. The recursion flag maps to
        /// SearchOption.AllDirectories, otherwise to TopDirectoryOnly.
        /// </summary>
        private void GetDirectoryContent(String folderPath) {
            if (IsGetDetail) {
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                // Get the details of the contents of the specified folders.
                if (!DisableGetDirectories && !DisableGetFiles) {
                    // Get all folders and files.
                    using (var profiler = Profiler.Measure(
                        "folderPath", folderPath, "SearchPattern", SearchPattern, "IsRecursive", IsRecursive,
                        methodName: "DirectoryInfo.GetFileSystemInfos", metricName: "Get files and folders with detail.")) {
                        // A null pattern becomes "*", which matches every entry name.
                        DetailFolderContentResult = dirInfo.GetFileSystemInfos(SearchPattern ?? "*", IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        Profiler.UpdateParameters("ResultEntryCount", DetailFolderContentResult.Length);
                    }
                } else if (!DisableGetDirectories) {
                    // Get the folders.
                    using (var profiler = Profiler.Measure(
                        "folderPath", folderPath, "SearchPattern", SearchPattern, "IsRecursive", IsRecursive,
                        methodName: "DirectoryInfo.GetDirectories", metricName: "Get folders with detail.")) {
                        DetailFolderContentResult = dirInfo.GetDirectories(SearchPattern ?? "*", IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        Profiler.UpdateParameters("ResultEntryCount", DetailFolderContentResult.Length);
                    }
                } else if (!DisableGetFiles) {
                    // Get the files.
                    using (var profiler = Profiler.Measure(
                        "folderPath", folderPath, "SearchPattern", SearchPattern, "IsRecursive", IsRecursive,
                        methodName: "DirectoryInfo.GetFiles", metricName: "Get files with detail.")) {
                        DetailFolderContentResult = dirInfo.GetFiles(SearchPattern ?? "*", IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        Profiler.UpdateParameters("ResultEntryCount", DetailFolderContentResult.Length);
                    }
                } // Else: Get nothing.

                // Access the folder/file attribute to force the .NET framework to materialize the entries.
                foreach (var entry in DetailFolderContentResult ?? new FileSystemInfo[0]) {
                    var creationTime = entry.CreationTime;
                    var lastWriteTime = entry.LastWriteTime;
                }
            } else {
                // Get the folder contents without details.
                if (!DisableGetDirectories && !DisableGetFiles) {
                    // Get all folders and files.
                    if (!String.IsNullOrEmpty(SearchPattern) || IsRecursive) {
                        using (var profiler = Profiler.Measure(
                            "folderPath", folderPath, "SearchPattern", SearchPattern ?? "*.*", "IsRecursive", IsRecursive,
                            methodName: "Directory.GetFileSystemEntries", metricName: "Get files and folders without detail.")) {
                            // Here a null pattern becomes "*.*" rather than "*", and the profiler
                            // parameters record the same default.
                            FolderContentResult = Directory.GetFileSystemEntries(folderPath, SearchPattern ?? "*.*", IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                            Profiler.UpdateParameters("ResultEntryCount", FolderContentResult.Length);
                        }
                    } else {
                        // If SearchPattern is not specified and IsRecursive is false, GetFileSystemEntries is faster.  Appears the overload method GetFileSystemEntries(pth, searchPattern, searchOption) does not reset the cached entries.
                        using (var profiler = Profiler.Measure(
                            "folderPath", folderPath, metricName: "Get files and folders without detail. No pattern and non-recursive.",
                            methodName: "Directory.GetFileSystemEntries")) {
                            FolderContentResult = Directory.GetFileSystemEntries(folderPath);
                            Profiler.UpdateParameters("ResultEntryCount", FolderContentResult.Length);
                        }
                    }
                } else if (!DisableGetDirectories) {
                    // Get the folders.
                    using (var profiler = Profiler.Measure(
                        "folderPath", folderPath, "SearchPattern", SearchPattern, "IsRecursive", IsRecursive,
                        methodName: "Directory.GetDirectories", metricName: "Get folders without detail.")) {
                        FolderContentResult = Directory.GetDirectories(folderPath, SearchPattern ?? "*", IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        Profiler.UpdateParameters("ResultEntryCount", FolderContentResult.Length);
                    }
                } else if (!DisableGetFiles) {
                    // Get the files.
                    using (var profiler = Profiler.Measure(
                        "folderPath", folderPath, "SearchPattern", SearchPattern, "IsRecursive", IsRecursive,
                        methodName: "Directory.GetFiles", metricName: "Get files without detail.")) {
                        FolderContentResult = Directory.GetFiles(folderPath, SearchPattern ?? "*", IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        Profiler.UpdateParameters("ResultEntryCount", FolderContentResult.Length);
                    }
                } // Else: Get nothing.
            }
        }
    }
}
