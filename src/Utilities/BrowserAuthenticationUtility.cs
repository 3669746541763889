using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Win32;
using Sentry;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Sign-in from the browser: the website opens a freedom:// link carrying a session token,
    /// which is exchanged for the app's own access token.
    /// </summary>
    public static class BrowserAuthenticationUtility
    {
        private const string UrlProtocol = "freedom";

        /// <summary>
        /// Set when a freedom:// sign-in was tried and failed, so App shows the failure window.
        /// </summary>
        public static bool IsUnsuccessful { get; private set; }

        /// <summary>
        /// Registers the freedom:// protocol for this executable for the current user.
        /// </summary>
        public static void InitializeRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + UrlProtocol))
                {
                    key.SetValue("", "URL:Freedom Protocol");
                    key.SetValue("URL Protocol", "");
                    using (var command = key.CreateSubKey(@"shell\open\command"))
                    {
                        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when registering the freedom:// protocol");
                SentrySdk.CaptureException(e);
            }
        }

        /// <summary>
        /// Exchanges the link's session_token with the device hash and stores the token and
        /// username that come back.
        /// </summary>
        public static async Task Authenticate(string url)
        {
            IsUnsuccessful = true;
            try
            {
                var sessionToken = HttpUtility.ParseQueryString(new Uri(url).Query)["session_token"];
                if (string.IsNullOrEmpty(sessionToken))
                {
                    Log.Information("Browser sign-in link has no session token");
                    return;
                }

                var response = await ApiService.SessionExchange(sessionToken, new AuthController().UniqueIdentifier());
                if (string.IsNullOrEmpty(response?.AccessToken) || response.User == null)
                {
                    return;
                }

                AuthTokenUtility.SaveToken(response.AccessToken);
                Properties.Settings.Default.Username = response.User.Email;
                SettingsHelper.SaveSettings();
                IsUnsuccessful = false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when signing in from the browser");
                SentrySdk.CaptureException(e);
            }
        }
    }
}
