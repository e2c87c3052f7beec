/*
 * A command-line benchmark verb that times listing one folder through a shell helper driving an
 * Explorer control. Setup fills in defaults and optionally navigates a preload folder and a
 * reference folder, timing each with a Stopwatch to build the report's reference message. Run then
 * navigates the target folder once and either records its entry counts or fails the report. Setup
 * must run before Run because it supplies the default target path.
 */
using CommandLine;
using System.Diagnostics;
using System.IO;
using System;
using System.Linq;

namespace EvmeLor.ExplorerCases
{
    /// <summary>
    /// Navigate to mapped folder using Windows Explorer control.
    /// </summary>
    [Verb("benchmark-explorer-folder", HelpText = "Navigate to a specific folder using a Windows Explorer control.")]
    public class ExplorerEnumerateFolderCase : ExplorerBenchmarkCase
    {
        /// <summary>
        /// Applied only when PreloadPath is null on Windows; an explicit empty string keeps
        /// preloading disabled.
        /// </summary>
        const string DefaultPreloadPath = "C:\\";

        /// <summary>
        /// Folder full path to navigate to.
        /// </summary>
        [Option("path", HelpText = @"Folder full path to navigate to.  Default is 'W:\Shared With Me' and drive letter is auto-detected.")]
        public string FullFolderPath
        {
            get;
            set;
        }

        [Option("preload-path", HelpText = "Set the pre-load folder path.  After explorer window launched, navigate to this folder first.  Set to empty to disable pre-load.")]
        public string PreloadPath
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

        /// <summary>
        /// Disable measuring a reference speed.
        /// Usually this is because we want to measure a bunch of Work Drive calls to local file system without a context switch inbetween.
        /// </summary>
        [Option("no-reference", HelpText = "To disable measuring a reference speed by navigating to a mapped folder in C:\\.  **WARNING**: Navigating to the reference folder may causes Windows to cache the folder content and alters the measurement.")]
        public bool DisableMeasureReference
        {
            get;
            set;
        }

        /// <summary>
        /// The reference path to measure time.  Use Work Drive mapped path in user profile folder if missing.
        /// </summary>
        [Option("reference-path", HelpText = "Set the reference folder path.  It is used when measure reference is enabled.  Default is WorkDrive's mapped path in user profile.")]
        public string ReferenceFolderPath
        {
            get;
            set;
        }

        public override void Setup()
        {
            base.Setup();
            if (string.IsNullOrEmpty(FullFolderPath))
            {
                FullFolderPath = Benchmark.DriveSharedWithMePath;
            }

            if (PreloadPath == null && Benchmark.IsWindows)
            {
                PreloadPath = DefaultPreloadPath;
            }

            long preloadDurationNanoseconds = 0;
            if (!string.IsNullOrEmpty(PreloadPath))
            {
                Stopwatch sw = Stopwatch.StartNew();
                Benchmark.ShellHelper.NavigateAndGetFolderContent(PreloadPath, out long _, out long _, false);
                // Stopwatch ticks times NanosecondsPerTick gives nanoseconds. The returned entries
                // and counts are discarded; only the elapsed time is kept.
                preloadDurationNanoseconds = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;
            }

            long totalNanoseconds = 0;

            if (!DisableMeasureReference)
            {
                if (string.IsNullOrEmpty(ReferenceFolderPath) && !string.IsNullOrEmpty(Benchmark.DriveCachePath))
                {
                    // Substring(3) drops the drive root, e.g. "W:\Shared With Me" becomes "Shared
                    // With Me" and is joined under DriveCachePath. A path shorter than three
                    // characters makes Substring throw.
                    ReferenceFolderPath = Path.Combine(Benchmark.DriveCachePath, FullFolderPath.Substring(3));
                }

                if (!string.IsNullOrEmpty(ReferenceFolderPath))
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    Benchmark.ShellHelper.NavigateAndGetFolderContent(ReferenceFolderPath, out long _, out long _, false);
                    totalNanoseconds = sw.ElapsedTicks * ProfilerMeasurement.NanosecondsPerTick;
                }
            }

            // The message is built only if at least one step was timed, and each part is omitted
            // when its duration is zero.
            if (totalNanoseconds > 0 || preloadDurationNanoseconds > 0)
            {
                Report.ReferenceMessage = 
                    "Using Explorer navigate to " + (preloadDurationNanoseconds > 0 ? "C: drive took " + string.Format("{0:n0} ns", preloadDurationNanoseconds) + "," : string.Empty) +
                    (totalNanoseconds > 0 ? ReferenceFolderPath + " took " + string.Format("{0:n0}", totalNanoseconds) + " ns" : string.Empty);
            }
        }

        public override void Run()
        {
            // A null result counts as a failed navigation. The out counters are only used for
            // reporting on success.
            var result = Benchmark.ShellHelper.NavigateAndGetFolderContent(FullFolderPath, out long numOfFolder, out long numOfFile, RetrieveProperties);
            if (result == null)
            {
                Report.Fail($"Navigation to {FullFolderPath} failed due to no result.");
            }
            else
            {
                // Records total entries alongside the separate folder and file counts of this
                // single navigation.
                Profiler.UpdateParameters("TotalEntryCount", result.Count, "NumOfFolders", numOfFolder, "NumOfFiles", numOfFile);
            }
        }
    }
}
