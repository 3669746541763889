/*
 * Reads and writes the current user's WinINet proxy settings in the registry. Each getter reads
 * one value from the Internet Settings key. Each setter writes its value and then announces the
 * change so programs reload their proxy settings. A setter that fails reports the exception to
 * Sentry and sends no announcement.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using IntPtr = System.IntPtr;
using Sentry;

namespace FenreNix
{
    class WindowsProxyManager
    {
        /// Registry keys are in HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings
        /// ProxyEnable: 0x0 or 0x1
        /// ProxyOveride: <local>
        /// ProxyServer: localhost:8080

        [DllImport("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;
        const string internetSettingsKeyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        public string ProxyHost
        {
            get
            {
                // Returns the empty default if the value or the key is absent; a non-string value
                // would make the cast throw.
                return (string)Registry.GetValue(internetSettingsKeyName, "ProxyServer", "") ?? "";
            }
            set
            {
                try
                {
                    Registry.SetValue(internetSettingsKeyName, "ProxyServer", value);
                    NotifySystemProxyChanged();
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e);
                }
            }
        }
        public string ProxyOverride
        {
            get
            {
                return (string)Registry.GetValue(internetSettingsKeyName, "ProxyOverride", "");
            }
            set
            {
                try
                {
                    Registry.SetValue(internetSettingsKeyName, "ProxyOverride", value);
                    NotifySystemProxyChanged();
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e);
                }
            }
        }
        public bool ProxyEnabled
        {
            get
            {
                // Only a DWORD 1 counts; a missing value or key reads as false.
                return Registry.GetValue(internetSettingsKeyName, "ProxyEnable", 0) is 1;
            }
            set
            {
                try
                {
                    // An int is stored as a DWORD, which matches the 1 the getter checks for.
                    Registry.SetValue(internetSettingsKeyName, "ProxyEnable", value ? 1 : 0);
                    NotifySystemProxyChanged();
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e);
                }
            }
        }

        /// <summary>
        /// Sends INTERNET_OPTION_SETTINGS_CHANGED and then INTERNET_OPTION_REFRESH with a null
        /// handle, so WinINet rereads the registry instead of keeping its cached proxy values.
        /// </summary>
        private void NotifySystemProxyChanged()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
