/*
 * Builds a snapshot of version, account, settings and connection state as labelled SystemDetail
 * rows. The data comes from SessionManager.Instance, the saved settings and the running process
 * list. GetTroubleshoot flattens those rows to label/value pairs and appends the timestamps
 * recorded in settings. Every call reads live state, so two calls moments apart can differ, most
 * often in the last-poll time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using FenreNix.Models;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Facts about this install that support needs, sent to the service when they change and
    /// shown in the troubleshooting window.
    /// </summary>
    public static class WindowsTroubleshootUtility
    {
        /// <summary>
        /// Stable facts only, apart from "Last Poll Success", which callers leave out of the hash.
        /// Critical marks a value that shows blocking can't work.
        /// </summary>
        public static IEnumerable<SystemDetail> GetSystemDetails()
        {
            var sessionManager = SessionManager.Instance;
            var settings = Properties.Settings.Default;
            // The proxy is expected only when neither non-proxy mode nor website exceptions is on.
            // For example, both flags false gives true, and either flag true gives false.
            var proxyMode = !settings.NonProxyMode && !settings.WhitelistingEnabled;
            // Counts processes with exactly this name in the current process list; any count above
            // zero means running.
            var proxyRunning = Process.GetProcessesByName("FreedomProxy").Length > 0;

            // Only two rows can be critical. Logged In is critical when signed out. Proxy Running
            // is critical when proxy mode is expected, the user is signed in and no proxy process
            // exists. A signed-out user therefore never gets a proxy warning on top of the login
            // one.
            return new List<SystemDetail>
            {
                Detail("App Version", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion),
                Detail("Windows Version", WindowsVersionUtility.GetWindowsVersion()),
                Detail("OS Version", Environment.OSVersion.ToString()),
                Detail(".NET Version", RuntimeInformation.FrameworkDescription),
                Detail("Administrator", WindowsVersionUtility.IsAdministrator.ToString()),
                Detail("User ID", sessionManager.UserID.ToString()),
                Detail("Device ID", sessionManager.DeviceID.ToString()),
                Detail("Account Type", sessionManager.AccountType),
                Detail("Logged In", sessionManager.LoggedIn.ToString(), !sessionManager.LoggedIn),
                Detail("Non-Proxy Mode", settings.NonProxyMode.ToString()),
                Detail("Website Exceptions", settings.WhitelistingEnabled.ToString()),
                Detail("Locked Mode", settings.StrongModeEnabled.ToString()),
                Detail("Proxy Running", proxyRunning.ToString(), proxyMode && sessionManager.LoggedIn && !proxyRunning),
                Detail("Messenger Connected", sessionManager.SocketIsConnected.ToString()),
                Detail("Last Poll Success", sessionManager.lastSucessfulPollTime.ToString("u"))
            };
        }

        /// <summary>
        /// The system details plus the timestamps that the settings record.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> GetTroubleshoot()
        {
            var settings = Properties.Settings.Default;
            // The Critical flag is dropped here. Detail rows keep their order and the timestamps
            // follow them. Nullable times that were never set appear as empty values rather than
            // being left out, so the label set is the same on every call.
            return GetSystemDetails()
                .Select(it => new KeyValuePair<string, string>(it.Label, it.Value))
                .Concat(new Dictionary<string, string>
                {
                    ["App Started At"] = settings.AppStartedAt.ToString("u"),
                    ["Logged In At"] = settings.LoggedInAt.ToString("u"),
                    ["Last Authenticated"] = settings.LastAuthenticatedTime?.ToString("u") ?? "",
                    ["Last Session Poll"] = settings.LastSessionPoll.ToString("u"),
                    ["Last Active Session"] = settings.LastActiveSessionTime?.ToString("u") ?? "",
                    ["Messenger Connected At"] = settings.MessengerConnectedAt.ToString("u"),
                    ["Last Socket Message"] = settings.LastSocketTimestamp.ToString("u")
                });
        }

        private static SystemDetail Detail(string label, string value, bool critical = false)
        {
            // Critical defaults to false, so a row is informational unless its caller passes a
            // condition.
            return new SystemDetail { Label = label, Value = value, Critical = critical };
        }
    }
}
