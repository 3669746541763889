using System.Windows;

namespace FenreNix.Views
{
    /// <summary>
    /// Interaction logic for LoginSuccessWindow.xaml. Shown after a sign-in from the browser
    /// (a freedom:// link) has succeeded.
    /// </summary>
    public partial class LoginSuccessWindow : Window
    {
        public LoginSuccessWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
