/*
 * Reads the command line and decides whether the app runs in benchmark mode. It scans for the
 * benchmark help switch, a bare help switch or a verb starting with "benchmark-". A matching verb
 * is parsed into a case object. That case becomes either the executor's continuous case or a
 * queued case. A queued case may run at once or wait for the drive to launch, with an optional
 * initialization benchmark.
 */
using System;
using CommandLine;
using EvmeLor.SystemCases;
using EvmeLor.ExplorerCases;

namespace EvmeLor
{
    public class BenchmarkSetup
    {
        /// <summary>
        /// Verb types offered to the parser when no shell helper is set.
        /// </summary>
        private Type[] _commonCases = new []
        {
            // simple cases
            typeof(CopyFolderCase),
            typeof(EnumerateFolderCase),
            typeof(WriteFileCase),

            typeof(ContinuousBenchmarkCase),
        };

        /// <summary>
        /// Verb types used when a shell helper is present, adding the Explorer-based cases.
        /// </summary>
        private Type[] _explorerCases = new []
        {
            // simple cases 
            typeof(CopyFolderCase),
            typeof(EnumerateFolderCase),
            typeof(WriteFileCase),

            typeof(ContinuousBenchmarkCase),

            // explorer
            typeof(AllCases),

            typeof(ExplorerEnumerateFolderCase),
            typeof(ExplorerEnumerateManyFolderCase),
        };

        private BenchmarkSetup() { }
        public static BenchmarkSetup Instance { get; } = new BenchmarkSetup();

        private IBenchmarkCase GetBenchmarkCase(string[] args)
        {
            var cases = Benchmark.ShellHelper != null ? _explorerCases : _commonCases;
            // Only the default parser's help writer is reused, so help output goes to the same
            // place while unknown arguments are ignored.
            var enumBenchmarkCase = Parser.Default.Settings;
            var result = new Parser(setting =>
            {
                setting.IgnoreUnknownArguments = true;
                setting.HelpWriter = enumBenchmarkCase.HelpWriter;
            }).ParseArguments(args, cases) as Parsed<object>;

            // A failed parse, including a help request, gives NotParsed, so the cast yields null
            // and the method returns null.
            return result?.Value as IBenchmarkCase;
        }


        /// <summary>
        /// Check command arguments
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public void Setup(string[] args, out bool treatDriveAsExplorer)
        {
            // Stays false on every path except an Explorer case that does not disable Explorer
            // behaviour.
            treatDriveAsExplorer = false;

            bool newBenchmarkHelpArg = false;
            bool oldBenchmarkMode = false;
            bool error = false;

            // check if --benchmarkhelp option is given.  It is a hack since we are directly given an additional --help option
            // when specified.  We want to launch listing various benchmarking option.  We will direct it this way after adding
            // a new app switch.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Rewrites the caller's array in place, so the parser sees a plain --help.
                if (arg.Equals("--BenchmarkHelp", StringComparison.Ordinal))
                {
                    // replace with --help, now looks like no additional switch.
                    args[i] = "--help";

                    newBenchmarkHelpArg = true;
                    continue;
                }

                // Any user-typed --help, in any case, is rejected.
                if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase)) // cbfs requires to use S3DriveApp -help
                {
                    error = true;
                    break;
                }

                // The check is case-sensitive, so "Benchmark-x" does not enter benchmark mode.
                if (arg.StartsWith("benchmark-"))
                {
                    oldBenchmarkMode = true;
                    continue;
                }
            }

            // Ordinary launches return here with no side effects.
            if (!error && !newBenchmarkHelpArg && !oldBenchmarkMode)
            {
                // not benchmark
                return;
            }

            Benchmark.ShellHelper?.ShowConsoleWindow();

            if (error)
            {
                Console.WriteLine("Invalid option --help.");
                Environment.Exit(-1);
                return;
            }

            // In help mode the parser prints the verb list through its help writer and returns
            // null.
            var benchmarkCase = GetBenchmarkCase(args);
            if (newBenchmarkHelpArg)
            {
                // safe to assume help has been printed
                Environment.Exit(0);
            }

            // Covers unknown verbs and arguments that fail to parse.
            if (benchmarkCase == null)
            {
                Console.WriteLine("Benchmark case not found.");
                Environment.Exit(-1);
            }

            var continuousBenchmarkCase = benchmarkCase as ContinuousBenchmarkCase;
            if (continuousBenchmarkCase != null)
            {
                // Continuous cases are never queued; the handler stops them on an unhandled
                // exception so their data still gets completed.
                Console.WriteLine("Start continuous performance monitoring.");

                // append handler for AppDomain.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    NotifyAppExit();
                };

                Benchmark.DefaultExecutor.StartContinuousBenchmark(continuousBenchmarkCase);
            }
            else
            {
                Benchmark.DefaultExecutor.BenchmarkCases.Add(benchmarkCase);

                // Initializes the shell helper only for Explorer cases.
                if (benchmarkCase is ExplorerBenchmarkCase explorerCase)
                {
                    Benchmark.ShellHelper?.Init();

                    treatDriveAsExplorer = !explorerCase.DisableActLikeExplorer;
                }

                var newBenchmarkCase = benchmarkCase as BaseBenchmarkCase;
                if (newBenchmarkCase != null)
                {
                    // Runs the queue right away instead of waiting for the drive, and this can
                    // exit the process.
                    if (newBenchmarkCase.DisableLaunchDrive)
                    {
                        // run it directly.
                        Benchmark.DefaultExecutor.RunBenchmarkCases();
                        return;
                    }

                    // This initialization case is later stopped by RunBenchmarkCases.
                    if (newBenchmarkCase.GenerateInitializationReport)
                    {
                        Benchmark.DefaultExecutor.StartInitializationBenchmark();
                    }
                }
            }
        }

        /// <summary>
        /// This is called when the app is getting shutdown.
        /// </summary>
        public static void NotifyAppExit()
        {
            // No-op when no continuous case is running.
            Benchmark.DefaultExecutor.StopContinuousBenchmark();
        }
    }
}
