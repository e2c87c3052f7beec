using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Amazon.Workdocs.Drive.Backup.MyBackupInfo;
using Amazon.Workdocs.Drive.Backup.UIDataModel;

namespace SolleDex
{
    /// <summary>
    /// The backup window: the folders to back up, pause and resume, the last activity and the restore of a backed-up
    /// folder.
    /// </summary>
    public class BackupForm : Form
    {
        private readonly SolleDexApp app;
        private readonly CheckedListBox folders = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, DisplayMember = "FolderPath" };
        private readonly Label status = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Button pauseResume = new Button { AutoSize = true };
        private readonly ListBox activities = new ListBox { Dock = DockStyle.Fill };
        private readonly ListBox backedUpFolders = new ListBox { Dock = DockStyle.Fill, DisplayMember = "FolderPath", SelectionMode = SelectionMode.MultiExtended };
        private readonly Timer activityTimer = new Timer { Interval = 2000 };

        public BackupForm(SolleDexApp app)
        {
            this.app = app;
            Text = "Amazon WorkDocs Drive Backup";
            Width = 640;
            Height = 600;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            layout.Controls.Add(Group("Folders to back up", folders, CreateButton("Add folder...", AddFolder), CreateButton("Save", Save)));
            layout.Controls.Add(Row(status, pauseResume));
            layout.Controls.Add(Group("Last activity", activities));
            layout.Controls.Add(Group("Backed-up folders", backedUpFolders, CreateButton("Restore to...", Restore)));
            foreach (float percent in new float[] { 40, 0, 25, 35 })
            {
                layout.RowStyles.Add(percent > 0 ? new RowStyle(SizeType.Percent, percent) : new RowStyle(SizeType.AutoSize));
            }
            Controls.Add(layout);

            pauseResume.Click += (sender, e) =>
            {
                app.Controller.UpdateBackupStatus(!app.Controller.GetBackStatus());
                ShowStatus();
            };
            activityTimer.Tick += (sender, e) => activities.DataSource = app.GetLastActivities();
            activityTimer.Start();
            Load += (sender, e) =>
            {
                ShowFolders();
                ShowStatus();
                activities.DataSource = app.GetLastActivities();
            };
        }

        private void ShowFolders()
        {
            folders.Items.Clear();
            foreach (UIBackupFolder folder in app.Controller.GetWatchedDirectoriesList())
            {
                folders.Items.Add(folder, folder.IsMarked);
            }
            backedUpFolders.DataSource = app.GetBackedUpFolders();
        }

        private void ShowStatus()
        {
            bool isBackupEnabled = app.Controller.GetBackStatus();
            status.Text = isBackupEnabled ? "Backup is on." : "Backup is paused.";
            pauseResume.Text = isBackupEnabled ? "Pause" : "Resume";
        }

        private void AddFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    folders.Items.Add(UIBackupFolderBuilder.GetInstance().WithFolderPath(dialog.SelectedPath)
                        .WithFolderName(Path.GetFileName(dialog.SelectedPath)).WithIsMarked(true).Build(), true);
                }
            }
        }

        private void Save()
        {
            var chosenFolders = new List<UIBackupFolder>();
            for (int i = 0; i < folders.Items.Count; i++)
            {
                var folder = (UIBackupFolder)folders.Items[i];
                folder.IsMarked = folders.GetItemChecked(i);
                chosenFolders.Add(folder);
            }
            List<string> validationMessages = app.Controller.UpdateWatchedDirectories(chosenFolders);
            if (validationMessages != null)
            {
                ShowMessage(string.Join(Environment.NewLine, validationMessages));
                return;
            }
            ShowFolders();
        }

        private void Restore()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string restorePath = dialog.SelectedPath;
                List<string> validationMessages = app.Restore(backedUpFolders.SelectedItems.Cast<BackupFolder>(), restorePath);
                if (validationMessages != null)
                {
                    ShowMessage(string.Join(Environment.NewLine, validationMessages));
                    return;
                }
                SolleDex.RestoreTask.ContinueWith(task => BeginInvoke((Action)(() =>
                    ShowMessage(task.IsFaulted ? task.Exception.InnerException.Message : "Restored to " + restorePath))));
            }
        }

        private void ShowMessage(string message)
        {
            MessageBox.Show(this, message, Text);
        }

        private static Button CreateButton(string text, Action onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) => onClick();
            return button;
        }

        private static Control Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            row.Controls.AddRange(controls);
            return row;
        }

        private static Control Group(string title, Control content, params Control[] buttons)
        {
            var group = new GroupBox { Text = title, Dock = DockStyle.Fill };
            group.Controls.Add(content);
            if (buttons.Length > 0)
            {
                Control buttonRow = Row(buttons);
                buttonRow.Dock = DockStyle.Bottom;
                group.Controls.Add(buttonRow);
            }
            return group;
        }
    }
}
