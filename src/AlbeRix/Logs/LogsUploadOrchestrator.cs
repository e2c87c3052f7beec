using AlbeRix.Util;
using RenvaLia.FeatureManager;
using RenvaLia.Logs;

namespace AlbeRix.Logs
{
    public class LogsUploadOrchestrator : BaseLogsUploadOrchestrator, ILogsUploadOrchestratorWithView
    {
        private readonly ITaskExecutor executor;

        public LogsUploadOrchestrator(IFeatureManager featureManager, ILogUploader logUploader, LogArchivePaths logArchivePaths,
            ILogArchiver logArchiver, ITaskExecutor executor) : base(featureManager, logUploader, logArchivePaths, logArchiver)
        {
            this.executor = executor;
        }

        public void ShowUploadWindow()
        {
            executor.Submit(() => LogsUploadWindow.ShowUploadWindow(this));
        }

        public void Dispose()
        {
            executor.Submit(LogsUploadWindow.CloseUploadWindow);
        }
    }
}
