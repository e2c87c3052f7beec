/*
 * Lets the user pick a drive letter from D: to Z: that no current drive uses, and saves it to the
 * application settings. ShowWindow shows a single modal instance held in a static field, and
 * OnClosed clears that field so the next call builds a new window. Loading the window fills the
 * combo box and preselects the default letter when it is free. Saving rechecks availability
 * through a shared validator; on failure it reloads the list and shows an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinClientCommon;
using log4net;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Settings;

namespace AlbeRix.View.InstallationSettings
{
    /// <summary>
    /// InstallationSettingsView view
    /// </summary>
    public partial class InstallationSettingsView : Window
    {
        private const String DRIVE_LETTER_SETTING_WINDOW_METRIC = "InstallationSettingsView";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InstallationSettingsView));
        /// <summary>
        /// Set by ShowWindow and cleared by OnClosed, or by ShowWindow itself when ShowDialog
        /// throws.
        /// </summary>
        private static InstallationSettingsView instance = null;

        #region constructor

        public InstallationSettingsView()
        {
            InitializeComponent();
        }

        private IEnumerable<string> GetAvailableDriveLetters()
        {
            // Builds D: through Z: (68 to 90, so 23 letters) and removes the names of existing
            // drives. Backslashes are stripped from those names so that "E:\" matches "E:". A: to
            // C: are never offered.
            return Enumerable.Range((int)'D', 'Z' - 'D' + 1).Select(i => ((char)i).ToString() + ":").Except(DriveInfo.GetDrives().Select(s => s.Name.Replace("\\", "")));
        }

        private void LoadAvailableDriveLetterIntoComboBoxData()
        {
            IEnumerable<string> records = GetAvailableDriveLetters();
            AvailableDriveLetterComboBox.ItemsSource = records;

            // Select default drive letter as pre-selected option
            var defaultSelectedDriveLetter = WinClientConstants.DEFAULT_DRIVE_LETTER + ":";
            // The preselection happens only when the default letter is still free; otherwise
            // nothing is selected.
            if (records != null && records.Contains(defaultSelectedDriveLetter))
            {
                AvailableDriveLetterComboBox.SelectedValue = defaultSelectedDriveLetter;
            }
        }

        #endregion

        #region event handlers

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadAvailableDriveLetterIntoComboBoxData();
        }

        /// <summary>
        /// ShowWindow, if there is already an instance opened, simply reuse it
        /// </summary>
        public static void ShowWindow(IMetricsReporter metricsReporter)
        {
            // The metric is recorded only when a new window is built, so a call that reuses an
            // existing instance is not counted.
            if (instance == null)
            {
                metricsReporter.RecordCount(DRIVE_LETTER_SETTING_WINDOW_METRIC, "open.window", 1);
                instance = new InstallationSettingsView();
            }
            try
            {
                // ShowDialog blocks until the window closes. It throws InvalidOperationException
                // when the window is already visible, and the reference is then dropped.
                instance?.ShowDialog();
            }
            catch (InvalidOperationException)
            {
                // Window already open, ignore this error
                instance = null;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            instance = null;
            base.OnClosed(e);
        }

        private void ShowErrorMessageForDriveLetterSelection(string selectedDriveLetter)
        {
            // The list is refreshed first, since drives may have been mounted after the window
            // loaded.
            LoadAvailableDriveLetterIntoComboBoxData();
            MessageBox.Show(string.Format(StringResources.Mount_Point_Is_Taken, selectedDriveLetter), StringResources.Error_Label, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void SaveDriveLetter_Click(object sender, RoutedEventArgs e)
        {
            if (AvailableDriveLetterComboBox.SelectedValue != null)
            {
                // Only the first character is kept, so "E:" becomes 'E', the char form passed to
                // the validator and stored in UserDriveLetter.
                var driveLetter = AvailableDriveLetterComboBox.SelectedValue.ToString()[0];
                // Availability is checked again at save time instead of relying on the list built
                // at load.
                if (WinClientCommon.InstallationSettings.DefaultDriveLetterValidation.INSTANCE.IsDriveLetterAvailable(driveLetter))
                {

                    // If there is an existing drive letter configured, check if the selected drive letter is different from the existing one
                    // Otherwise, always store the selected drive letter into local app-config
                    if (AppSettings.UserDriveLetter != null)
                    {
                        if (AppSettings.UserDriveLetter != driveLetter)
                        {
                            AppSettings.UserDriveLetter = driveLetter;
                        }
                    } else
                    {
                        AppSettings.UserDriveLetter = driveLetter;
                    }
                    // The window closes only after a valid save, which runs OnClosed and clears
                    // the instance.
                    this.Close();
                } else
                {
                    ShowErrorMessageForDriveLetterSelection(driveLetter.ToString());
                }
            } else
            {
                // With no selection, the error message is formatted with an empty letter.
                ShowErrorMessageForDriveLetterSelection(string.Empty);
            }
        }
        #endregion
    }
}
