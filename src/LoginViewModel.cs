/*
 * Keeps the login screen's email and, given a password per call, asks the shared SessionManager to
 * sign in or register, reporting via LoginStatus.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FenreNix
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Reads the singleton on every access rather than storing a reference.
        /// </summary>
        public SessionManager SessionManager { get => SessionManager.Instance; }

        string email;
        public string Email 
        { 
            get { return email; } 
            set { email = value; OnPropertyChanged("Email"); } 
        }

        public async Task<bool> SignInOrRegister(string password, bool register)
        {

            bool loginResult = false;
            // Blank or whitespace input never reaches Login; the status is set and false is
            // returned.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                SessionManager.LoginStatus = "Email or Password cannot be empty";
            }
            else
            {
                var loginTask = SessionManager.Login(email, password, register);
                if (await loginTask)
                {
                    // Clears the message only on success; on failure this method leaves
                    // LoginStatus unchanged.
                    SessionManager.LoginStatus = "";
                }

                // The task has already completed here, so Result returns the awaited value without
                // blocking.
                loginResult = loginTask.Result;
            }

            return loginResult;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
