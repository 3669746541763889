/*
 * Checks the session cache's expiry, the command-line switch that rewrites the updater's feed URL,
 * and the move of old blocked-app entries into the newer dictionary setting. The cache test
 * simulates elapsed time by editing the saved timestamp in the cache file directly. The other
 * tests write the updater config beside the binaries and write Settings.Default, so they depend on
 * the serial runs set for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using FenreNix;
using FenreNix.Models;
using FenreNix.Properties;
using FenreNix.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanriNex.Tests
{
    /// <summary>
    /// The helpers that launch, beta updates, the session cache and app blocking rest on.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void SessionCacheGivesBackTheTimeLeftUntilPurged()
        {
            SessionCacheUtility.Save(new SessionStatus { Duration = 600, EnabledUris = new List<string> { "a.com" } });
            // Backdating the save by 100 seconds leaves 600 - 100 = 500 seconds; the range allows
            // five seconds of slack for time passing in between.
            SaveTimeOfTheCache(TimeSpan.FromSeconds(100));

            var cached = SessionCacheUtility.Get();
            Assert.InRange(cached.Duration, 495, 500);
            Assert.Equal(new List<string> { "a.com" }, cached.EnabledUris);

            // Backdated 700 seconds, more than the 600 saved, the entry counts as expired and Get
            // returns null.
            SaveTimeOfTheCache(TimeSpan.FromSeconds(700));
            Assert.Null(SessionCacheUtility.Get());

            // Moving the stamp back to now revives the entry, so expiry is worked out on each read
            // and leaves the file in place; only Purge removes it.
            SaveTimeOfTheCache(TimeSpan.Zero);
            Assert.NotNull(SessionCacheUtility.Get());

            SessionCacheUtility.Purge();
            Assert.Null(SessionCacheUtility.Get());
        }

        /// <summary>
        /// Moves the save time in the utility's own file back by the given span from now.
        /// </summary>
        private static void SaveTimeOfTheCache(TimeSpan ago)
        {
            var cache = JObject.Parse(File.ReadAllText(SessionCacheUtility.CachePath));
            // Only SavedAt is replaced, so the Duration and EnabledUris that Save wrote stay as
            // they were.
            cache["SavedAt"] = DateTime.UtcNow - ago;
            File.WriteAllText(SessionCacheUtility.CachePath, cache.ToString());
        }

        [Fact]
        public void SetChannelArgumentRewritesTheUpdaterFeed()
        {
            var ini = Path.Combine(AppContext.BaseDirectory, Common.UpdaterConfigFileName);
            // The config starts on the stable feed with an unrelated key, which must survive the
            // rewrite.
            File.WriteAllLines(ini, new[] { "[General]", "URL=" + Common.StableUpdateFeedURI, "CompanyName=Vendor" });

            // A known channel is handled with exit code 0, and the rewritten URL makes
            // InstalledChannel read Beta.
            Assert.True(UpdateChannelManager.TryHandleSetChannelArgument(new[] { "--set-update-channel", "Beta" }, out var exitCode));
            Assert.Equal(0, exitCode);
            Assert.Equal(UpdateChannel.Beta, UpdateChannelManager.InstalledChannel());
            Assert.Contains("CompanyName=Vendor", File.ReadAllLines(ini));

            // An unknown channel name still counts as handled, returning true, but exits with 1;
            // an unrelated argument is not handled at all.
            Assert.True(UpdateChannelManager.TryHandleSetChannelArgument(new[] { "--set-update-channel", "Nightly" }, out exitCode));
            Assert.Equal(1, exitCode);
            Assert.False(UpdateChannelManager.TryHandleSetChannelArgument(new[] { "--check-is-running" }, out _));

            // A URL that matches no known feed makes InstalledChannel return null.
            File.WriteAllLines(ini, new[] { "URL=https://elsewhere.example/update.txt" });
            Assert.Null(UpdateChannelManager.InstalledChannel());
        }

        [Fact]
        public void OldBlockedAppsMoveIntoTheBlockedApplications()
        {
            var app = new WinApplications.WindowsApp { processName = "game", path = @"C:\Games\game.exe", description = "A game" };
            Settings.Default.BlockedWindowsApplications = "{}";
            // The old collection holds one serialised app and one unreadable entry, and the new
            // dictionary starts empty.
            Settings.Default.BlockedApplications = new StringCollection { app.Serialize(), "broken" };

            BlockedAppsMigrationUtility.MigrateApps();

            var blocked = JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Settings.Default.BlockedWindowsApplications);
            // The readable entry is keyed by its path with the process name as Name, the broken
            // entry is dropped, and the old collection is emptied.
            Assert.Equal(new[] { @"C:\Games\game.exe" }, blocked.Keys);
            Assert.Equal("game", blocked[@"C:\Games\game.exe"].Name);
            Assert.Empty(Settings.Default.BlockedApplications);
        }
    }
}
