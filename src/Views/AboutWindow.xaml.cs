using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace FenreNix.Views
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml. Shows the app name and the file version of this
    /// executable.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            versionTextBlock.Text = "Version " + version;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
