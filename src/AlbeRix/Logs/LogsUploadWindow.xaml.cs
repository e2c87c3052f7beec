using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxbeRex.Assets;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using RenvaLia.Logs;
using WinClientCommon;

namespace AlbeRix.Logs
{
    /// <summary>
    /// "Report an issue": the user describes the issue and attaches files; the logs are uploaded with them.
    /// </summary>
    public partial class LogsUploadWindow : Window
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LogsUploadWindow));
        private static LogsUploadWindow instance;

        private readonly ILogsUploadOrchestrator orchestrator;

        private LogsUploadWindow(ILogsUploadOrchestrator orchestrator)
        {
            this.orchestrator = orchestrator;
            InitializeComponent();
        }

        /// <summary>
        /// Shows the window; one at a time.
        /// </summary>
        public static void ShowUploadWindow(ILogsUploadOrchestrator orchestrator)
        {
            if (instance == null)
            {
                instance = new LogsUploadWindow(orchestrator);
                instance.Closed += (sender, e) => instance = null;
            }
            instance.Show();
            instance.Activate();
        }

        public static void CloseUploadWindow()
        {
            instance?.Close();
        }

        private void AttachFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog(this) == true)
            {
                foreach (string file in dialog.FileNames)
                {
                    AttachedFilesListBox.Items.Add(file);
                }
            }
        }

        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            UploadButton.IsEnabled = false;
            string content = JsonConvert.SerializeObject(new Feedback(Feedback.BUG_TYPE, DescriptionTextBox.Text, 0,
                WinClientConstants.SYSTEM_TYPE.ToString()), Formatting.Indented);
            List<string> files = AttachedFilesListBox.Items.Cast<string>().ToList();
            try
            {
                string guid = await Task.Run(() => orchestrator.UploadLogs(content, files));
                MessageBox.Show(this, "The logs were uploaded. Reference: " + guid, StringResources.Application_Name);
                Close();
            }
            catch (Exception ex)
            {
                LOG.Error("Failed to upload the logs", ex);
                MessageBox.Show(this, "The logs could not be uploaded. Please try again later.", StringResources.Error_Label);
                UploadButton.IsEnabled = true;
            }
        }
    }
}
