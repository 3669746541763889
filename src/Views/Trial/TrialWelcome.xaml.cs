/*
 * WPF window code-behind whose button click passes a fixed dashboard address with tracking query
 * parameters to PageLoader.OpenURL.
 */
using System.Windows;

namespace FenreNix.Views.Trial
{
    /// <summary>
    /// Interaction logic for TrialWelcome.xaml
    /// </summary>
    public partial class TrialWelcome : Window
    {
        public TrialWelcome()
        {
            // Builds the controls declared in the XAML, which must happen before any of them are
            // used.
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            PageLoader.OpenURL("https://app.example/dashboard?utm_source=winapp&utm_campaign=newwinlaunchmodal");
        }
    }
}
