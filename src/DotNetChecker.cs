using Microsoft.Win32;
using Serilog;

namespace FenreNix
{
    public static class DotNetChecker
    {
        public const string DotNetFriendlyVersionMajor = Common.MinimumDotNetVersionString;

        public enum DotNetVersionMajor
        {
            Version452 = Common.MinimumDotNetVersion
        }

        /// <summary>
        /// True only when the Release value maps to 4.5.2 or later; a missing key or value gives
        /// false.
        /// </summary>
        public static bool RequireVersionInstalled()
        {
            // Checking the version using >= will enable forward compatibility,
            // however you should always compile your code on newer versions of
            // the framework to ensure your app works the same.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    int framework_version = CheckFor45PlusVersion((int)ndpKey.GetValue("Release"));
                    Log.Information($".NET Framework Version: {framework_version}");
                    // Versions are encoded as three digits, so 4.5.2 is 452 and 4.8 is 480.
                    return framework_version >= Common.MinimumDotNetVersion;
                }
                else
                {
                    Log.Information(".NET Framework Version 4.5 or later is not detected.");
                    return false;
                }
            }

            // Thresholds are tested from highest down and the first match wins: 461808 maps to
            // 472, and anything at or above 528040 reports 480.
            int CheckFor45PlusVersion(int releaseKey)
            {
                 if (releaseKey >= 528040)
                    return 480;
                if (releaseKey >= 461808)
                    return 472;
                if (releaseKey >= 461308)
                    return 471;
                if (releaseKey >= 460798)
                    return 470;
                if (releaseKey >= 394802)
                    return 462;
                if (releaseKey >= 394254)
                    return 461;
                if (releaseKey >= 393295)
                    return 460;
                if (releaseKey >= 379893)
                    return 452;
                if (releaseKey >= 378675)
                    return 451;
                if (releaseKey >= 378389)
                    return 450;
                // This code should never execute. A non-null release key should mean
                // that 4.5 or later is installed.
                return 0;
            }
        }
    }
}
