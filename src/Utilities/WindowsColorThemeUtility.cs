using System;
using Microsoft.Win32;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Reads whether the taskbar uses the light theme and reports user preference changes.
    /// </summary>
    public static class WindowsColorThemeUtility
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// Raised on every user preference change; handlers read the theme again to see what changed.
        /// </summary>
        public static event EventHandler ThemeColorChanged;

        /// <summary>
        /// True when SystemUsesLightTheme is 1; false when it is missing or cannot be read.
        /// </summary>
        public static bool GetIsTaskbarLight()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
                {
                    return key?.GetValue("SystemUsesLightTheme") is int value && value == 1;
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Could not read the taskbar theme");
                return false;
            }
        }

        public static void StartListening()
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }

        public static void StopListening()
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }

        private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            ThemeColorChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
