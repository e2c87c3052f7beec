using System.Collections.Generic;
using IxbeRex.Metrics;
using IxbeRex.Util;

namespace RenvaLia.Logs
{
    /// <summary>
    /// Archives the logs and uploads them.
    /// </summary>
    public interface ILogsUploadOrchestrator
    {
        /// <returns>the id of the uploaded archive, if it was uploaded</returns>
        Optional<string> UploadIncidenceLogs(string message, MetricsReport metricsReport);

        /// <returns>the id of the uploaded archive</returns>
        string UploadLogs(string message, List<string> fileList);
    }
}
