using System;
using System.Configuration;
using System.IO;
using Sentry;

namespace FenreNix
{
    public static class UserSettingsChecker
    {
        /// <summary>
        /// A corrupt per-user config makes this open throw ConfigurationErrorsException. That file
        /// is deleted so the settings fall back to defaults. Other errors are only reported.
        /// </summary>
        public static void TestSettingsFile()
        {
            try { 
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException e)
            {
                ResetSettingsFile(e.Filename);
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }
        }

        private static void ResetSettingsFile(string filename)
        {
            try
            {
                File.Delete(filename);
                // Reload so the in-memory settings no longer reflect the deleted file.
                Properties.Settings.Default.Reload();
            }
            catch (Exception e) {
                SentrySdk.CaptureException(e);
            }
        }
    }
}
