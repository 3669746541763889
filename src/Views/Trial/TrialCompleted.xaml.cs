/*
 * Code-behind for a trial window that loads its XAML layout and, when the discount click handler
 * runs, opens a pricing web page.
 */
using System.Windows;

namespace FenreNix.Views.Trial
{
    /// <summary>
    /// Interaction logic for TrialCompleted.xaml
    /// </summary>
    public partial class TrialCompleted : Window
    {
        public TrialCompleted()
        {
            // Loads the XAML layout; elements and event hookups declared there exist only after
            // this call.
            this.InitializeComponent();
        }
        private void ClaimDiscountClick(object sender, RoutedEventArgs e)
        {
            PageLoader.OpenURL("https://vendor.example/pricing?utm_source=winapp&utm_campaign=7newwinlaunchmodal");
        }
    }
}
