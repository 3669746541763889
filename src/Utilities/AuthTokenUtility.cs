namespace FenreNix.Utilities
{
    /// <summary>
    /// Keeps the access token in the user settings; the callers save them.
    /// </summary>
    public static class AuthTokenUtility
    {
        public static void SaveToken(string token)
        {
            Properties.Settings.Default.OAuthToken = token;
        }

        /// <summary>
        /// "" when no token was ever stored.
        /// </summary>
        public static string GetStoredToken()
        {
            return Properties.Settings.Default.OAuthToken ?? "";
        }
    }
}
