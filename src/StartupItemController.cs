/*
 * Manages per-user logon entries in the HKCU Run and RunOnce registry keys. One entry launches the
 * running executable at every logon; the other launches it once with --unload-proxy. Each getter
 * compares the stored value with the expected command, and each setter writes or deletes only when
 * that comparison differs.
 */
using System;
using Microsoft.Win32;
using FenreNix.Properties;
using Sentry;
using Serilog;
using System.Reflection;

namespace FenreNix
{
    internal class StartupItemController
    {
        const string runOnStartupKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string runOnceOnStartupKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        const string freedomAppKeyName = "Freedom";
        const string proxyUnloaderKeyName = "Freedom Proxy Unloader";

        const string rollbarFingerprintRegistryUnauthorized = "Startup item registry error";


        private string freedomAppLaunchCommand;
        private string proxyUnloaderLaunchCommand;

        public StartupItemController()
        {
            // Both commands come from the current executable's path. If the executable moves, the
            // stored value no longer matches and the getters report false.
            freedomAppLaunchCommand = Environment.ProcessPath;
            proxyUnloaderLaunchCommand = freedomAppLaunchCommand + " --unload-proxy";
        }

        public bool FreedomStartupEnabled
        {
            get
            {
                return IsStartupItem(freedomAppKeyName, freedomAppLaunchCommand);
            }
            set
            {
                // The comparison uses the getter, so an entry whose command differs counts as
                // absent and is overwritten when enabling.
                if (FreedomStartupEnabled == value) return;
                SetStartupItem(freedomAppKeyName, freedomAppLaunchCommand, value);
            }
        }

        public bool ProxyUnloaderStartupOnceEnabled
        {
            get
            {
                return IsStartupItem(proxyUnloaderKeyName, proxyUnloaderLaunchCommand, true);
            }
            set
            {
                if (ProxyUnloaderStartupOnceEnabled == value) return;
                SetStartupItem(proxyUnloaderKeyName, proxyUnloaderLaunchCommand, value, true);
            }
        }

        private bool IsStartupItem(string valueName, string value, bool runOnce = false)
        {
            var path = runOnce ? runOnceOnStartupKeyName : runOnStartupKeyName;
            // CreateSubKey creates the key when it is missing, so a key is always returned here. A
            // missing value reads as null and compares unequal.
            using var key = Registry.CurrentUser.CreateSubKey(path);
            var currentValue = key.GetValue(valueName) as string;
            // The comparison is an exact, case-sensitive string match.
            return currentValue == value;
        }

        private void SetStartupItem(string valueName, string command, bool startupEnabled, bool runOnce = false)
        {
            var path = runOnce ? runOnceOnStartupKeyName : runOnStartupKeyName;
            var key = Registry.CurrentUser.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (key == null) return;

            if (startupEnabled)
            {
                try {
                    key.SetValue(valueName, command);
                    Log.Debug("INFO: " + valueName + " Added to Startup");
                } catch (UnauthorizedAccessException) {
                    ReportUnauthorizedRegistryModification("Unauthorized write startup item registry key");
                }
            }
            else
            {
                try {
                    // Passing false means a value that is already absent is not an error.
                    key.DeleteValue(valueName, false);
                    Log.Debug("INFO: " + valueName + " Removed from Startup");
                } catch (UnauthorizedAccessException) {
                    ReportUnauthorizedRegistryModification("Unauthorized delete startup item registry key");
                }
            }

            // The key is closed after either branch. An access failure is recorded as a
            // breadcrumb, not rethrown.
            key.Close();
        }
        
        // Report all the unauthorized changes we make to the registry
        private void ReportUnauthorizedRegistryModification(string message){
            // A breadcrumb sends nothing by itself; it is attached to the next event that Sentry
            // captures.
            SentrySdk.AddBreadcrumb("Startup item registry error: " + message);
        }
    }
}
