/*
 * Performs a one-way settings migration. It reads the old string collection, converts each entry
 * to a WindowsApplication and merges the results into the JSON dictionary already stored under
 * BlockedWindowsApplications. It then writes that dictionary back, clears the old collection and
 * saves. When the old list is null or empty it returns at once, so calling it on every start does
 * nothing after the first successful run. An exception while reading or converting entries leaves
 * both settings unchanged, and the migration is tried again on the next call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using FenreNix.Models;
using Newtonsoft.Json;
using Sentry;
using Serilog;

namespace FenreNix.Utilities
{
    public static class BlockedAppsMigrationUtility
    {
        /// <summary>
        /// Moves the blocked apps of the old BlockedApplications list (WindowsApp.Serialize
        /// strings) into BlockedWindowsApplications, keyed by WindowsApplication.Id as AppSelector
        /// keys them, then empties the old list.
        /// </summary>
        public static void MigrateApps()
        {
            try
            {
                var oldApps = Properties.Settings.Default.BlockedApplications;
                if (oldApps == null || oldApps.Count == 0)
                {
                    return;
                }

                // The existing dictionary is kept, so apps already stored in the new format
                // survive the merge. A stored JSON null starts an empty dictionary instead.
                var applications = JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Properties.Settings.Default.BlockedWindowsApplications)
                    ?? new Dictionary<string, WindowsApplication>();
                foreach (var entry in oldApps)
                {
                    var app = WinApplications.WindowsApp.Deserialize(entry);
                    // Entries that fail to deserialize or have no path are dropped for good,
                    // because the old list is cleared below either way.
                    if (app == null || string.IsNullOrEmpty(app.path))
                    {
                        continue;
                    }

                    var application = new WindowsApplication { Name = app.processName, Path = app.path };
                    // Assigning by Id rather than calling Add means an app already present, or
                    // listed twice in the old list, overwrites the earlier entry instead of
                    // throwing.
                    applications[application.Id] = application;
                }

                // The count is of old entries, including any skipped above, so it can exceed the
                // number of apps actually added.
                Log.Information($"Migrated {oldApps.Count} blocked apps");
                Properties.Settings.Default.BlockedWindowsApplications = JsonConvert.SerializeObject(applications);
                // Emptying the old list rather than nulling it still makes the guard above return
                // at once on later runs.
                Properties.Settings.Default.BlockedApplications = new StringCollection();
                SettingsHelper.SaveSettings();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when migrating blocked apps");
                SentrySdk.CaptureException(e);
            }
        }
    }
}
