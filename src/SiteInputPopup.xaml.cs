/*
 * Modal prompt for one site name: Add copies the text box into result and closes, Cancel clears
 * result and closes, and the caller reads result after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Serilog;

namespace FenreNix
{
    /// <summary>
    /// Interaction logic for SiteInputPopup.xaml
    /// </summary>
    public partial class SiteInputPopup : Window
    {
        /// <summary>
        /// Stays empty unless Add is clicked, so closing the window any other way reads as
        /// cancelled.
        /// </summary>
        public string result = string.Empty;

        public SiteInputPopup()
        {
            InitializeComponent();

            // Autofocuses text box so that users can immediately start typing
            siteTextBox.Focus();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            result = string.Empty;
            this.Close();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (siteTextBox == null)
            {
                result = string.Empty;
            }
            else
            {
                result = siteTextBox.Text;
            }
            this.Close();
        }
    }
}
