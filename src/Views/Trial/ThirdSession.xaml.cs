using System.Windows;

namespace FenreNix.Views.Trial
{
    /// <summary>
    /// Interaction logic for ThirdSession.xaml
    /// </summary>
    public partial class ThirdSession : Window
    {
        public ThirdSession()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to the window's single button; opens the pricing page with a campaign tag for the
        /// third-session prompt.
        /// </summary>
        private void OnUpgradeClick(object sender, RoutedEventArgs e)
        {
            PageLoader.OpenURL("https://vendor.example/pricing?utm_source=winapp&utm_campaign=3newwinlaunchmodal");
        }
    }
}
