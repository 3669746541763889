/*
 * Holds the app's shared constants: brand colour, updater file names and feeds, polling intervals,
 * the minimum .NET version, blocked-page identifiers, log locations and keys.
 */
using System;

namespace FenreNix
{
    public static class Common
    {
        public const string FreedomColor = "#FF6EC05D";

        /// <summary>
        /// A const is copied into each use at compile time, so changing it requires rebuilding
        /// everything that reads it.
        /// </summary>
        public const bool UsingDevServer = false;

        public const string UpdaterPath = "updater.exe";

        // Updater

        public const string UpdaterConfigFileName = "updater.ini";
        public const string StableUpdateFeedURI = "https://cdn.vendor.example/installers/updates/win/update.txt";
        public const string BetaUpdateFeedURI = "https://cdn.vendor.example/installers/updates/win/update-beta.txt";

        public const string BetaUpdateFeatureFlag = "beta_update"; // This enables the update to receive the beta update. (users who did not manually defined what to receive)

        /// <summary>
        /// By default, both the status and user-info polls run every 60 minutes.
        /// </summary>
        public static readonly TimeSpan NormalStatusPollingInterval = TimeSpan.FromMinutes(60);
        public static readonly TimeSpan NormalUserInfoPollingInterval = TimeSpan.FromMinutes(60);
        /// <summary>
        /// The integer and string forms describe the same 4.5.2 version and must change together.
        /// </summary>
        public const int MinimumDotNetVersion = 452;
        public const string MinimumDotNetVersionString = "4.5.2";

        public const string BlockedSiteDomain = "blocked.vendor.example";
        public const string BlockedSiteUrl = "https://blocked.vendor.example";
        public const string LogDirectory = "Vendor.example";
        public const string LogFileName = "freedom-log.txt";
        public const string SubDomainName = "www.";
        public const string BrowsersConfigFileName = "browsers.json";

        public const string FreedomBlockedPageTitle = "Freedom - Page Blocked";

        // AppCenter ApiKey
        public const string AppCenterKey = "<APP_CENTER_KEY>";

        public const string FreedomRemoteConfigURI = "https://cdn.vendor.example/config/windows/1.0.json";
    }
}
