/*
 * Code-behind for a trial window whose upgrade click handler opens a pricing web page through
 * PageLoader.
 */
using System.Windows;

namespace FenreNix.Views.Trial
{
    /// <summary>
    /// Interaction logic for TrialLastSession.xaml
    /// </summary>
    public partial class TrialLastSession : Window
    {
        public TrialLastSession()
        {
            this.InitializeComponent();
        }
        private void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            // Every click opens the same fixed address; nothing about the window's state is passed
            // along.
            PageLoader.OpenURL("https://vendor.example/pricing?utm_source=6newwinlaunchmodal");
        }
    }
}
