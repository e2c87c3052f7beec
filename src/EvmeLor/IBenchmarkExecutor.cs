using System.Collections.Generic;

namespace EvmeLor
{
    public interface IBenchmarkExecutor
    {
        // Special Benchmark cases which need to be run throughout the entire benchmark session on a separate thread.
        // i.e. Upload in Upload and Normal Open (that's why is called "continuous").
        IBenchmarkCase ContinuousCase { get; }

        ApplicationMetricAddedDelegate ApplicationMetricAdded { get; set; }

        BenchmarkMetricAddedDelegate BenchmarkMetricAdded { get; set; }

        bool ExitWhenBenchmarkCaseCompleted { get; set; }

        IList<IBenchmarkCase> BenchmarkCases { get; }

        void StartInitializationBenchmark();

        void StopInitializationBenchmark();

        /// <summary>
        /// This pairs with StopContinuousBenchmark. As the note on ContinuousCase says, such a case
        /// runs on its own thread for the whole session.
        /// </summary>
        void StartContinuousBenchmark(IBenchmarkCase continuousCase);

        void StopContinuousBenchmark();

        void RunBenchmarkCases();

        void ShutdownBenchmark();
    }
}
