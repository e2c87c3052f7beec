using CommandLine;

namespace EvmeLor
{
    /// <summary>
    ///  Enumerate files using Desktop API.  Report only the enumeration of the files without actually including the content.   This
    ///  requires to start Desktop/Explorer.  Requires to close the run after done.
    /// </summary>
    public abstract class ExplorerBenchmarkCase : BaseBenchmarkCase
    {

        // we can assume drive is mounted.  If not, we will use the console to
        // confirm mounted state. we only have enumeration case for now.
        // we should have the list precreated since this has all the writes.

        /// <summary>
        /// To disable acting like Windows Explorer.  By default, it acts like Explorer so file enumeration is
        /// async.  If specified, it disable acting like Windows Explorer so file enumeration is sync.
        /// </summary>
        [Option("no-like-explorer", HelpText = @"To disable acting like Windows Explorer.  By default, it acts like Explorer so file enumeration is async.  If specified, it disable acting like Explorer so file enumeration is sync.")]
        public bool DisableActLikeExplorer { get; set; }

        public override void Setup()
        {
            // Checked before base.Setup, so nothing is set up when the shell helper is absent.
            if (Benchmark.ShellHelper == null)
            {
                throw new System.Exception("Explorer test case not supported.");
            }

            base.Setup();
            ShowExplorerForm();
        }

        public override void Cleanup()
        {
            // Teardown runs in reverse of Setup: the shell is hidden before the base cleanup.
            HideExplorerForm();

            base.Cleanup();
        }

        private void ShowExplorerForm()
        {
            if (Benchmark.ShellHelper == null)
            {
                throw new System.Exception("Benchmark Shell Helper is not set.");
            }
            Benchmark.ShellHelper.ShowShell();
        }

        private void HideExplorerForm()
        {
            // Uses ShellHelper as it was when Setup checked it for null.
            Benchmark.ShellHelper.HideShell();
        }

    }
}
