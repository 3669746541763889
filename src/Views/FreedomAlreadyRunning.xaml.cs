using System.Windows;
using FenreNix.Utilities;

namespace FenreNix.Views
{
    /// <summary>
    /// Interaction logic for FreedomAlreadyRunning.xaml. Shown by SingleInstanceManager before any
    /// Application exists, so it uses no application resources or Application.Current.
    /// </summary>
    public partial class FreedomAlreadyRunning : Window
    {
        public FreedomAlreadyRunning()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The "don't show again" choice is kept only when OK is pressed; closing the window
        /// otherwise leaves the setting as it was.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (dontShowAgainCheckBox.IsChecked == true)
            {
                Properties.Settings.Default.ShowPopupFreedomRunning = false;
                SettingsHelper.SaveSettings();
            }
            Close();
        }
    }
}
