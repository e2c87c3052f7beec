using System;
using System.Globalization;
using System.IO;
using IxbeRex.Util;
using log4net;

namespace IxbeRex.Metrics
{
    /// <summary>
    /// Uploads the metrics log files of an application: the files named <c>&lt;prefix&gt;*.log</c> in the logs folder,
    /// one metric a line as <c>method TAB metric TAB value TAB COUNT|DURATION</c> (a duration in milliseconds). Each
    /// metric is recorded through the reporter, whose recorder delivers it with the next report; a file is deleted once
    /// it is read. A line that cannot be read is skipped.
    /// </summary>
    public class MetricsLogUploader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetricsLogUploader));

        private readonly string applicationName;
        private readonly string filePrefix;
        private readonly string logsPath;
        private readonly IMetricsReporter metricsReporter;

        public MetricsLogUploader(string applicationName, string filePrefix, string logsPath, IMetricsReporter metricsReporter)
        {
            this.applicationName = applicationName;
            this.filePrefix = filePrefix;
            this.logsPath = logsPath;
            this.metricsReporter = metricsReporter;
        }

        public void UploadFiles()
        {
            if (!Directory.Exists(logsPath))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(logsPath, filePrefix + "*.log"))
            {
                // A file in use (the one being written) is left for the next upload.
                Functions.RunSafely(() => UploadFile(file), Optional.Of($"Uploading the metrics log '{file}'"), true);
            }
        }

        private void UploadFile(string file)
        {
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            int count = 0;
            foreach (string line in lines)
            {
                string[] fields = line.Split('\t');
                Unit unit;
                double value;
                if (fields.Length == 4 && double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    && Enum.TryParse(fields[3], out unit))
                {
                    if (unit == Unit.COUNT)
                    {
                        metricsReporter.RecordCount(fields[0], fields[1], value);
                    }
                    else
                    {
                        metricsReporter.RecordDuration(fields[0], fields[1], TimeSpan.FromMilliseconds(value));
                    }
                    count++;
                }
            }
            LOG.Info($"Uploaded {count} metrics of {applicationName} from '{file}'");
        }
    }
}
