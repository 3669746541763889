/*
 * Checks SiteWhitelist's validation and normalisation of site entries and the rewrite of the list
 * stored in the application settings. The assembly attribute turns off parallel test runs for the
 * whole test project, because tests in these classes write the same Settings.Default and files.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriNex.Tests
{
    /// <summary>
    /// The website-exception rules that the whitelist editor and tab blocking rest on.
    /// </summary>
    public class SiteWhitelistTests
    {
        /// <summary>
        /// A full URL with scheme and path and a localhost with a port both pass, while a label
        /// with a double hyphen is refused.
        /// </summary>
        [Theory]
        [InlineData("https://docs.google.com/document/d/1", true)]
        [InlineData("localhost:3000", true)]
        [InlineData("a--b.com", false)]
        public void ValidSiteAcceptsDomainsAndLocalhostOnly(string site, bool valid)
        {
            Assert.Equal(valid, SiteWhitelist.ValidSite(site));
        }

        [Fact]
        public void ValidSiteRefusesALongNameWithoutTopLevelDomainPromptly()
        {
            // Runs on a pool thread so that a slow check shows up as a failed five-second wait
            // rather than a hung test; the 36-letter name has no dot and must be refused.
            var check = Task.Run(() => SiteWhitelist.ValidSite("abcdefghijklmnopqrstuvwxyzabcdefghij"));

            Assert.True(check.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(check.Result);
        }

        [Theory]
        [InlineData(" https://Docs.Google.com/ ", "docs.google.com")]
        [InlineData("www.A.com/Path", "www.a.com/path")]
        public void NormalizeSiteDropsSchemeTrailingSlashAndCase(string site, string normalized)
        {
            Assert.Equal(normalized, SiteWhitelist.NormalizeSite(site));
        }

        [Fact]
        public void NormalizeStoredSitesRewritesTheSavedList()
        {
            // The first two entries normalise to the same a.com, so the rewrite has to drop the
            // duplicate; Reload rereads the saved settings to prove the change was persisted, and
            // sorting removes any dependence on stored order.
            SiteWhitelist.Save(new List<string> { " https://A.com/ ", "a.com", "b.org" });

            SiteWhitelist.NormalizeStoredSites();

            Settings.Default.Reload();
            var stored = SiteWhitelist.Stored();
            stored.Sort();
            Assert.Equal(new List<string> { "a.com", "b.org" }, stored);
        }
    }
}
