/*
 * A named benchmark step that records into its Report between StartBenchmark and
 * CompleteBenchmark.
 */
namespace EvmeLor
{
    public interface IBenchmarkCase
    {
        IBenchmarkReport Report { get; }

        string Name { get; }

        void StartBenchmark();

        void CompleteBenchmark();
    }
}
