using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using FenreNix.Controllers.BrowserUIAModels;
using FenreNix.Properties;
using Newtonsoft.Json;
using Serilog;

namespace FenreNix
{
    public class BrowserTabManager
    {
        private enum SiteMatchType
        {
            Whitelisted,
            Blacklisted,
            None
        }

        private bool active = false;
        public bool blockAllWebsites;
        private readonly List<string> alwaysAllowedUrls = new List<string> { "chrome://", "about:", "edge://", "opera://", "vivaldi://", "brave://", "whale://", "torch://", "avgb://", "xvast://" };
        private List<string> blocklist;
        private List<string> whitelist;
        private readonly List<string> alwaysWhitelistedDomains;

        private readonly BrowserManagerUIA browserManagerUIA;
        public BrowserManagerUIA BrowserManagerUIA { get { return browserManagerUIA; } }

        public BrowserTabManager(SessionManager sessionManager)
        {
            SiteWhitelist.NormalizeStoredSites();
            whitelist = SiteWhitelist.Stored();
            blocklist = new List<string>();
            alwaysWhitelistedDomains = new List<string> { "vendor.example", "short.example" }
                .SelectMany(SiteWhitelist.PrePopulateWithSubdomain)
                .SelectMany(SiteWhitelist.PrePopulateWithTrailingSlash)
                .ToList();

            this.browserManagerUIA = new BrowserManagerUIA();
        }

        public bool Active
        {
            get { return active; }
            set
            {
                if (value != active)
                {
                    active = value;
                    UpdateActive();
                }
            }
        }

        public void UpdateActive()
        {
            if (active)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }

        public List<string> Whitelist
        {
            get { return whitelist; }
            set
            {
                if (!ReferenceEquals(value, whitelist))
                {
                    whitelist = value;
                }
            }
        }

        public List<string> Blocklist
        {
            get { return blocklist; }
            set
            {
                if (!ReferenceEquals(value, blocklist))
                {
                    blocklist = value;
                }
            }
        }

        public void Start()
        {
            this.browserManagerUIA.Start(BlockUrlCallback);
        }

        public void Stop()
        {
            this.browserManagerUIA.Stop();
        }

        /// <summary>
        /// Decides whether the tab with this URL and window title should be closed; true means
        /// close it.
        /// </summary>
        private bool BlockUrlCallback(string url, string windowTitle)
        {
            var isBlockedPageUrl = false;
            if (Uri.TryCreate(url.IndexOf("://") == -1 ? "https://" + url : url, UriKind.Absolute, out var uri))
            {
                isBlockedPageUrl = uri.Host.Equals(Common.BlockedSiteDomain, StringComparison.OrdinalIgnoreCase);
            }
            
            // Only a tab on the block page host whose title is not yet the block page title is a
            // candidate for closing.
            var shouldTerminateBlockedTab = isBlockedPageUrl && !windowTitle.StartsWith(Common.FreedomBlockedPageTitle);

            // if the window title starts with the blocked page host, a redirect most likely failed and the window title is the raw URL rather than the page title.
            // In that case, and for Firefox, Opera, Waterfox and LibreWolf, the browser is allowed to stay open.
            var isExemptTitle = windowTitle.StartsWith(Common.BlockedSiteDomain) || 
                                 windowTitle.Equals("Mozilla Firefox") || windowTitle.Contains("Opera") || windowTitle.Contains("Waterfox") || windowTitle.Contains("LibreWolf");
            // Tabs matching the exception titles above are never closed by this early branch; they
            // still go through the normal list check below.
            if (shouldTerminateBlockedTab && !isExemptTitle)
            {
                return true;
            }
            
            var matchType = FindSiteMatchType(url, blockAllWebsites);
            Log.Debug($"Checking URL: {url}, {matchType}");

            return matchType == SiteMatchType.Blacklisted;
        }

        /// <summary>
        /// Order matters. Local files and browser-internal pages are never blocked. The built-in
        /// domains win over everything. User whitelist entries apply only when WhitelistingEnabled
        /// is set. Only then are blockAll or the blocklist consulted.
        /// </summary>
        private SiteMatchType FindSiteMatchType(String site, bool blockAllWebsites)
        {
            if (IsFile(site))
                return SiteMatchType.None;

            // This is a case-sensitive prefix test on the raw string, done before any scheme is
            // added.
            if (alwaysAllowedUrls.Any(alwaysAllowedUrl => site.StartsWith(alwaysAllowedUrl)))
                return SiteMatchType.None;

            if (site.IndexOf("://") == -1)
                site = "https://" + site;

            // Text that is no URL, such as a search phrase typed in the address bar, is no site.
            if (!Uri.TryCreate(site, UriKind.Absolute, out var browserUri))
                return SiteMatchType.None;

            // Rebuilt on every check, so edits to Whitelist take effect on the next callback
            // without extra bookkeeping.
            var whitelistProcessedUris = new HashSet<string>(whitelist
                .SelectMany(SiteWhitelist.PrePopulateWithSubdomain)
                .SelectMany(SiteWhitelist.PrePopulateWithTrailingSlash));

            if (HostMatches(browserUri, alwaysWhitelistedDomains) || PathMatches(browserUri, alwaysWhitelistedDomains))
            {
                return SiteMatchType.Whitelisted;
            }

            if (Settings.Default.WhitelistingEnabled)
            {
                // whitelisted hostname
                if (HostMatches(browserUri, whitelistProcessedUris))
                {
                    return SiteMatchType.Whitelisted;
                }

                // whitelisted complete path
                if (PathMatches(browserUri, whitelistProcessedUris))
                {
                    return SiteMatchType.Whitelisted;
                }
            }

            // blockAll enabled means a site is blocked unless it matches the whitelist, so it is blocked automatically
            // otherwise, we match the typical case, where the site is blocked if it matches the blocklist
            if (blockAllWebsites || HostMatches(browserUri, blocklist))
            {
                return SiteMatchType.Blacklisted;
            }

            return SiteMatchType.None;
        }

        //  This does not handle any checks for black listed pages, such as pages that end with or contain the blocked sites
        private static bool IsFile(string site)
        {
            // is the URI a file URI?
            if (site.StartsWith("file://")) return true;

            // is the URI a local file path?
            return File.Exists(HttpUtility.UrlDecode(site));
        }

        /// <summary>
        /// Matches on the exact host, then host:port (non-default ports only), then any subdomain.
        /// For example, "a.b.com" matches the entry "b.com" via the ".b.com" suffix, but "xb.com"
        /// does not.
        /// </summary>
        private bool HostMatches(Uri browserUri, ICollection<string> sites)
        {
            // direct, or "contains" match
            if (sites.Contains(browserUri.Host)) return true;

            // check with port
            if (!browserUri.IsDefaultPort &&
                sites.Contains($"{browserUri.Host}:{browserUri.Port}")) return true;

            // end with match
            Log.Debug("Checking suffixes");
            foreach (var site in sites)
            {
                var subDomainTarget = "." + site;
                if (browserUri.Host.EndsWith(subDomainTarget)) return true;
            }

            return false;
        }


        /// <summary>
        /// An entry matches when the host is equal to it or a subdomain of it, and the browser path
        /// plus query starts with the entry's path, ignoring case. For example, entry "x.com/docs"
        /// matches "x.com/docs/a?q=1".
        /// </summary>
        private bool PathMatches(Uri browserUri, IEnumerable<string> sites)
        {
            Log.Debug("Checking path stems");
            foreach (var site in sites)
            {
                // Entries without a scheme are parsed by UriBuilder, which gives them a default
                // scheme and an empty path of "/".
                var siteUriBuilder = new UriBuilder(site);
                var siteUri = siteUriBuilder.Uri;

                if (browserUri.Host != siteUri.Host && !browserUri.Host.EndsWith("." + siteUri.Host)) continue;

                // path stem match
                if (browserUri.PathAndQuery.StartsWith(siteUri.PathAndQuery, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public void UpdateBlock()
        {
            this.browserManagerUIA.UpdateBlock(BlockUrlCallback);
        }
    }
}
