/*
 * A command-line benchmark verb that navigates an ordered list of folders through an Explorer
 * control, repeating the whole list RepeatTimes times. Setup turns the '|'-separated option into a
 * trimmed list, which is kept in _fullFolderPaths. It then optionally preloads one folder and
 * times a reference list walked with the same repeat count, and writes these timings into the
 * report's reference message. Run depends on Setup having filled the list. On each pass it visits
 * every path in order, recording counts for each successful navigation and calling Report.Fail for
 * each null result.
 */
using CommandLine;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EvmeLor.ExplorerCases
{
    /// <summary>
    /// Navigate to multiple folders using Windows Explorer control.
    /// </summary>
    [Verb("benchmark-explorer-folders", HelpText = "Navigate to multiple folders for a number of times using a Windows Explorer control.")]
    public class ExplorerEnumerateManyFolderCase : ExplorerBenchmarkCase
    {
        /// <summary>
        /// Number of full passes over the folder list when the option is not given.
        /// </summary>
        const int DefaultRepeatTimes = 3;
        const string DefaultPreloadPath = "C:\\";
        /// <summary>
        /// Separator shared by the target and reference path options.
        /// </summary>
        public const string FullPathSeparator = "|";

        /// <summary>
        /// Built in Setup by SplitAndTrim and read by Run; it is null until Setup runs.
        /// </summary>
        private IList<string> _fullFolderPaths;

        /// <summary>
        /// Full folder paths to navigate to, separated by '|'.
        /// </summary>
        [Option("paths", HelpText = @"Folder full paths to navigate to (in the order specified), separated by '|'.  Default is 'W:\|W:\Shared With Me|W:\My Documents' with auto-detected drive letter.")]
        public string FullFolderPathsCombined
        {
            get;
            set;
        }

        /// <summary>
        /// Retrieve [file size] and [folder or file path] each entry in the navigated folder.
        /// </summary>
        [Option("get-properties", HelpText = "To retrieve properties of each file and folder in folder path.")]
        public bool RetrieveProperties
        {
            get;
            set;
        }

        [Option("repeat", Default = DefaultRepeatTimes, HelpText = "Number of times to visit the entire set of folders.")]
        public int RepeatTimes
        {
            get;
            set;
        } = DefaultRepeatTimes;

        [Option("preload-path", HelpText = "Set the pre-load folder path.  After explorer window launched, navigate to this folder first.  Set to empty to disable pre-load.")]
        public string PreloadPath
        {
            get;
            set;
        }

        /// <summary>
        /// Disable measuring a reference speed.
        /// Usually this is because we want to measure a bunch of Work Drive calls to local file system without a context switch inbetween.
        /// </summary>
        [Option("no-reference", HelpText = "To disable measuring a reference speed by navigating to the set of folders specified in reference-paths.  **WARNING**: Navigating to the reference folder may causes Windows to cache the folder content and alters the measurement.")]
        public bool DisableMeasureReference
        {
            get;
            set;
        }

        /// <summary>
        /// Full folder paths to navigate to, separated by '|'.
        /// </summary>
        [Option("reference-paths", HelpText = @"Reference folder full paths to navigate to (in the order specified), separated by '|'.  For example 'C:\mapped\Shared With Me|C:\mapped\My Documents'.")]
        public string ReferenceFolderPaths
        {
            get;
            set;
        }

        public override void Setup()
        {
            base.Setup();
            
            if (string.IsNullOrEmpty(FullFolderPathsCombined))
            {
                // GetDirectoryName of the Shared-With-Me path yields its parent; e.g. for
                // "W:\Shared With Me" that is "W:\". The default list therefore starts at that
                // parent, then the My Documents path, then the Shared-With-Me path.
                FullFolderPathsCombined = Path.GetDirectoryName(Benchmark.DriveSharedWithMePath) 
                    + FullPathSeparator + Benchmark.DriveMyDocumentPath
                    + FullPathSeparator + Benchmark.DriveSharedWithMePath;
            }
            _fullFolderPaths = SplitAndTrim(FullFolderPathsCombined, FullPathSeparator);

            long preloadDurationNanoseconds = 0;
            // Only null gets the default; an explicit empty string disables the preload.
            if (PreloadPath == null && Benchmark.IsWindows)
            {
                PreloadPath = DefaultPreloadPath;
            }
            if (!string.IsNullOrEmpty(PreloadPath))
            {
                Stopwatch sw = Stopwatch.StartNew();
                Benchmark.ShellHelper.NavigateAndGetFolderContent(PreloadPath, out long _, out long _, false);
                preloadDurationNanoseconds = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;
            }

            long totalNanoseconds = 0;

            // Reference timing is skipped when no reference paths are given. One stopwatch covers
            // every pass, e.g. two paths with three repeats gives six navigations in one total.
            if (!DisableMeasureReference && !string.IsNullOrEmpty(ReferenceFolderPaths))
            {
                var referencePaths = SplitAndTrim(ReferenceFolderPaths, FullPathSeparator);
                Stopwatch sw = Stopwatch.StartNew();
                for (int i = 0; i < RepeatTimes; ++i)
                {
                    foreach (var path in referencePaths)
                    {
                        // RetrieveProperties is passed so the reference does the same per-entry
                        // work as Run.
                        Benchmark.ShellHelper.NavigateAndGetFolderContent(path, out long _, out long _, RetrieveProperties);
                    }
                }
                totalNanoseconds = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;
            }

            // Unlike the reference total, the preload part is gated by a non-empty PreloadPath
            // rather than a positive duration. The total is appended as a raw number without
            // thousands separators.
            if (!string.IsNullOrEmpty(PreloadPath) || totalNanoseconds > 0)
            {
                Report.ReferenceMessage =
                    "Reference data: Using Explorer navigate to " + (preloadDurationNanoseconds > 0 ? "C: drive took " + string.Format("{0:n0}", preloadDurationNanoseconds) + " ns" : string.Empty) +
                    (totalNanoseconds > 0 ? ", navigate to multiple folders " + RepeatTimes.ToString() + " time took: " + totalNanoseconds.ToString() : string.Empty);
            }
        }

        public override void Run()
        {
            for (int i = 0; i < RepeatTimes; ++i)
            {
                foreach(var path in _fullFolderPaths)
                {
                    // UpdateParameters is called once per successful navigation, so one pass over
                    // three paths makes three calls.
                    var result = Benchmark.ShellHelper.NavigateAndGetFolderContent(path, out long numOfFolder, out long numOfFile, RetrieveProperties);
                    if (result == null)
                    {
                        Report.Fail($"Navigation to {path} failed due to no result.");
                    }
                    else
                    {
                        Profiler.UpdateParameters("TotalEntryCount", result.Count, "NumOfFolders", numOfFolder, "NumOfFiles", numOfFile);
                    }
                }
            }
        }

        /// <summary>
        /// Splits on the exact separator string, trims whitespace from each piece and drops pieces
        /// that are empty after trimming. For example, " W:\ || W:\Docs " gives ["W:\", "W:\Docs"].
        /// Input containing only separators or spaces gives an empty list, and then Run navigates
        /// nothing.
        /// </summary>
        private IList<string> SplitAndTrim(string source, string separator)
        {
            IList<string> result = new List<string>();
            string[] paths = source.Split(new string[] { separator }, System.StringSplitOptions.None);

            foreach (var potentialPath in paths)
            {
                var trimmedPath = potentialPath.Trim();
                if (trimmedPath.Length > 0)
                {
                    result.Add(trimmedPath);
                }
            }

            return result;
        }
    }
}
