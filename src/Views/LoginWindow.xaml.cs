using System.Threading.Tasks;
using System.Windows;

namespace FenreNix.Views
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel loginViewModel;

        public LoginWindow()
        {
            InitializeComponent();

            loginViewModel = new LoginViewModel();
            DataContext = loginViewModel;

            emailTextBox.Focus();
        }

        private async void LogInButton_Click(object sender, RoutedEventArgs e)
        {
            await SignInOrRegister(false);
        }

        private async void SignUpButton_Click(object sender, RoutedEventArgs e)
        {
            await SignInOrRegister(true);
        }

        /// <summary>
        /// The password is read here because a PasswordBox can't be bound. Both buttons stay
        /// disabled while the request runs; the window closes once it succeeds.
        /// </summary>
        private async Task SignInOrRegister(bool register)
        {
            logInButton.IsEnabled = false;
            signUpButton.IsEnabled = false;
            bool success = await loginViewModel.SignInOrRegister(passwordBox.Password, register);
            logInButton.IsEnabled = true;
            signUpButton.IsEnabled = true;

            if (success)
            {
                Close();
            }
        }
    }
}
