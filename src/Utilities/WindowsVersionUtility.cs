using System;
using System.Security.Principal;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Facts about the running Windows: its marketing name, WinRT app diagnostics and elevation.
    /// </summary>
    public static class WindowsVersionUtility
    {
        /// <summary>
        /// True when this process runs with administrator rights (elevated under UAC).
        /// </summary>
        public static bool IsAdministrator
        {
            get
            {
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Could not read the administrator role");
                    return false;
                }
            }
        }

        /// <summary>
        /// "Windows 7" to "Windows 11"; the OS version string for anything else.
        /// </summary>
        public static string GetWindowsVersion()
        {
            var os = Environment.OSVersion;
            var version = os.Version;
            if (os.Platform == PlatformID.Win32NT)
            {
                if (version.Major == 6 && version.Minor == 1)
                {
                    return "Windows 7";
                }
                if (version.Major == 6 && version.Minor == 2)
                {
                    return "Windows 8";
                }
                if (version.Major == 6 && version.Minor == 3)
                {
                    return "Windows 8.1";
                }
                if (version.Major == 10 && version.Minor == 0)
                {
                    // Windows 11 still reports 10.0; its builds start at 22000.
                    return version.Build >= 22000 ? "Windows 11" : "Windows 10";
                }
            }
            return os.VersionString;
        }

        /// <summary>
        /// True when the WinRT app diagnostics API (Windows.System.AppDiagnosticInfo) exists.
        /// </summary>
        public static bool IsUwpApiAvailable()
        {
            try
            {
                return Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.System.AppDiagnosticInfo");
            }
            catch (Exception e)
            {
                Log.Debug(e, "WinRT API information is not available");
                return false;
            }
        }
    }
}
