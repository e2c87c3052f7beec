/*
 * Runs benchmark cases. An optional initialization case is started early and stopped before the
 * queued cases run. The queued cases run one after another with a pause between them, and the
 * process can then exit. A separate continuous case runs on its own until it is stopped.
 */
using System;
using System.Collections.Generic;

namespace EvmeLor
{
    public class BenchmarkExecutor : IBenchmarkExecutor
    {
        /// <summary>
        /// Static, so every executor instance shares one initialization case, and starting it a
        /// second time is a no-op.
        /// </summary>
        private static IBenchmarkCase _initializationCase;

        public IList<IBenchmarkCase> BenchmarkCases { get; } = new List<IBenchmarkCase>();

        /// <summary>
        /// The interval follow up to sleep before executing next benchmark case.
        /// </summary>
        public int SleepBetweenCasesMilliseconds { get; set; } = 3000;

        public ApplicationMetricAddedDelegate ApplicationMetricAdded { get; set; }

        public BenchmarkMetricAddedDelegate BenchmarkMetricAdded { get; set; }

        /// <summary>
        /// Does nothing if an initialization case is already running, so repeated calls never
        /// restart its timing.
        /// </summary>
        public void StartInitializationBenchmark()
        {
            // started already.
            if (_initializationCase != null)
            {
                return;
            }

            _initializationCase = new InitializationCase();
            _initializationCase.StartBenchmark();
        }

        /// <summary>
        /// Completes the case and then clears the field, so a later StartInitializationBenchmark
        /// can begin a fresh case.
        /// </summary>
        public void StopInitializationBenchmark()
        {
            if (_initializationCase == null)
            {
                return;
            }

            _initializationCase.CompleteBenchmark();
            _initializationCase = null;
        }

        public IBenchmarkCase ContinuousCase { get; private set; }

        /// <summary>
        /// Replaces any current continuous case without completing it first.
        /// </summary>
        public void StartContinuousBenchmark(IBenchmarkCase continuousCase)
        {
            ContinuousCase = continuousCase;
            ContinuousCase.StartBenchmark();
        }

        public void StopContinuousBenchmark()
        {
            if (ContinuousCase == null)
            {
                return;
            }

            ContinuousCase.CompleteBenchmark();
            ContinuousCase = null;
        }

        /// <summary>
        /// The initialization case ends here, so its report covers only the time up to the first
        /// real case.
        /// </summary>
        public void RunBenchmarkCases()
        {
            if (_initializationCase != null)
            {
                StopInitializationBenchmark();
            }

            // nothing to do.
            if (BenchmarkCases.Count == 0)
            {
                return;
            }

            // With three cases and the default 3000 ms, the run sleeps twice, for about 6 seconds
            // in total; a value of zero or less never sleeps.
            bool IsFirstCase = true;
            foreach (var benchmarkCase in BenchmarkCases)
            {
                // no sleep for the first but after that we only sleep if sleeptime is positive.
                if (IsFirstCase)
                {
                    IsFirstCase = false;
                }
                else if (SleepBetweenCasesMilliseconds > 0)
                {
                    System.Threading.Thread.Sleep(SleepBetweenCasesMilliseconds);
                }

                RunBenchmarkCase(benchmarkCase);
            }

            // Reached only when at least one case ran; this may end the process.
            ShutdownBenchmark();
        }

        public bool ExitWhenBenchmarkCaseCompleted { get; set; } = true;

        /// <summary>
        /// Clears the queue before exiting, and when exit is disabled, leaves the executor empty
        /// for reuse.
        /// </summary>
        public void ShutdownBenchmark()
        {
            BenchmarkCases.Clear();
            if (ExitWhenBenchmarkCaseCompleted)
            {
                // terminate the app to clear the cache.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// A failure in StartBenchmark is recorded on the case's report instead of propagating, so
        /// the remaining cases still run.
        /// </summary>
        private static void RunBenchmarkCase(IBenchmarkCase runCase)
        {
            try
            {
                runCase.StartBenchmark();
            }
            catch (Exception e)
            {
                runCase.Report.Fail("Benchmark case execution failed.", e);
            }
            finally
            {
                // Runs whether or not the start failed, so every case gets completed and reported.
                runCase.CompleteBenchmark();
            }
        }
    }
}
