using System.Windows;

namespace FenreNix.Views
{
    /// <summary>
    /// Interaction logic for LoginWrongWindow.xaml. Shown when a sign-in from the browser
    /// (a freedom:// link) has failed.
    /// </summary>
    public partial class LoginWrongWindow : Window
    {
        public LoginWrongWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
