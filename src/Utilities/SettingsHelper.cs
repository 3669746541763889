using System;
using Sentry;
using Serilog;

namespace FenreNix.Utilities
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Writes the user settings to disk. A failure is logged and reported, never thrown, so a
        /// locked or unwritable settings file does not stop the caller.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when saving user settings");
                SentrySdk.CaptureException(e);
            }
        }
    }
}
