/*
 * Window for support data. It lists troubleshooting key/value pairs as text, copies them to the
 * clipboard, and bundles the rolling log files and the per-user config file into a zip on the
 * Desktop. It also toggles the DebuggingUIA setting, recording when that setting was last changed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using FenreNix.Utilities;

namespace FenreNix
{
    /// <summary>
    /// Interaction logic for TroubleshootingInfoWindow.xaml
    /// </summary>
    public partial class TroubleshootingInfoWindow : Window
    {
        public TroubleshootingInfoWindow()
        {
            InitializeComponent();

            // Each pair becomes one "Key: Value" line.
            var info = WindowsTroubleshootUtility.GetTroubleshoot().Select(it => $"{it.Key}: {it.Value}");
            this.textBox.Text = string.Join("\n", info);
            this.debuggingUiaChkBox.IsChecked = Properties.Settings.Default.DebuggingUIA;
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void copyToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(this.textBox.Text);

            string title = "Freedom";
            string message = "Troubleshooting info copied to clipboard";
            MessageBox.Show(this, message, title, MessageBoxButton.OK);

            this.Close();
        }

        private void saveLogsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name combines the user ID with the local time formatted as yyyyMMddTHHmmss.
                // Any exception from bundling is shown in an error box instead of propagating.
                var logZipFile = $"FreedomLogs-{SessionManager.Instance.UserID}-{DateTime.Now:yyyyMMddTHHmmss}.zip";
                HandleLogBundling(logZipFile);
                MessageBox.Show($"A zip file named {logZipFile} containing the application logs and your settings was created on Desktop", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occured creating the zip file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        static void HandleLogBundling(string zipFileName)
        {
            List<string> logFilesPaths = new List<string>();
            // Log files are read from the "Beltaren" folder under local application data.
            DirectoryInfo logDirectory = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltaren"));

            // Include both current and any renamed logs (created by the rolling interval on startup)
            string fileName = Common.LogFileName;
            // A wildcard goes just before the extension, so a name like "x.log" becomes the
            // pattern "x*.log" and also matches the rolled files.
            fileName = fileName.Insert(fileName.LastIndexOf('.'), "*");

            foreach (FileInfo file in logDirectory.GetFiles(fileName))
                logFilesPaths.Add(file.FullName);

            // add the config file
            var configFileName = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            // The path of the per-user config file that holds the saved Properties.Settings
            // values.
            logFilesPaths.Add(configFileName);

            // The archive is written straight to the current user's Desktop under the given name.
            ZipUtility.CreateArchive(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), zipFileName), logFilesPaths);
        }

        private void debuggingUiaChkBox_Checked(object sender, RoutedEventArgs e)
        {            
            // Checked and Unchecked both route here. IsChecked is null only in the three-state
            // mode. Setting the box from the saved value when the window opens changes nothing.
            if (this.debuggingUiaChkBox.IsChecked.HasValue && this.debuggingUiaChkBox.IsChecked.Value != Properties.Settings.Default.DebuggingUIA)
            {
                // The timestamp is saved alongside the flag, so both are written together on every
                // real change.
                Properties.Settings.Default.DebuggingUIA = this.debuggingUiaChkBox.IsChecked.Value;
                Properties.Settings.Default.DebuggingUIATimestamp = DateTime.Now;
                Properties.Settings.Default.Save();
            }
        }

    }
}
