using System;
using RenvaLia.Logs;

namespace AlbeRix.Logs
{
    /// <summary>
    /// Uploads the logs, also from a window where the user describes the issue.
    /// </summary>
    public interface ILogsUploadOrchestratorWithView : ILogsUploadOrchestrator, IDisposable
    {
        /// <summary>
        /// Shows the window of the upload ("Report an issue").
        /// </summary>
        void ShowUploadWindow();
    }
}
