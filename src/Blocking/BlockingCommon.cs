/*
 * Scans every running process through a WMI query on Win32_Process and yields a Process for each
 * one that matches a blocked entry. Each call builds two name sets. The first holds full
 * executable paths from the saved blocked-application settings, compared in lower case. The second
 * holds base file names of system tools switched on by the system-settings and task-manager
 * options. Because the method is an iterator, nothing runs until a caller enumerates it, including
 * the settings reads and the control panel close.
 */
using FenreNix.Models;
using FenreNix.Properties;
using FenreNix.Utilities;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace FenreNix.Blocking
{
    public static class BlockingCommon
    {
        public static IEnumerable<Process> GetBlockedProcessesByPolling()
        {
            // The keys of the stored JSON dictionary are treated as full paths and lowered so the
            // match ignores case; with BlockApps off this set is empty and only system tools can
            // match.
            var blockedApps = SessionManager.Instance.BlockApps
                    ? new HashSet<string>(JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Settings.Default.BlockedWindowsApplications).Keys
                    .Select(it => it.ToLowerInvariant()))
                    : new HashSet<string>();

            var systemApps = new HashSet<string>();
            if (Settings.Default.SystemSettingsBlockingEnabled)
            {
                systemApps.Add("systemsettings");
                // The control panel is closed on every scan while system-settings blocking is on,
                // whether or not a matching process is found.
                ControlPanelUtility.Close();
            }


            if (Settings.Default.TaskManagerBlockingEnabled)
            {
                // These are matched against the file name without extension, lowered, so a path
                // ending in Taskmgr.exe becomes "taskmgr".
                systemApps.Add("taskmgr");
                systemApps.Add("perfmon");
                systemApps.Add("mmc");
            }

            var queryObj = "SELECT ProcessId FROM Win32_Process";
            using (var searcher = new ManagementObjectSearcher(queryObj))
            foreach (var obj in searcher.Get())
            {
                int processId;
                string fullName;
                processId = System.Convert.ToInt32(obj["ProcessId"]);
                // A null path makes the process be skipped.
                fullName = ProcessUtility.GetProcessPathAsLimitedInfo(processId);
                if (fullName != null)
                {
                    if (blockedApps.Contains(fullName.ToLowerInvariant()) ||
                        systemApps.Contains(Path.GetFileNameWithoutExtension(fullName).ToLowerInvariant()))
                    {
                        Process proc = null;
                        try
                        {
                            // The id can belong to a process that exited after the WMI query;
                            // GetProcessById throws when no process has that id.
                            proc = Process.GetProcessById(processId);
                        }catch
                        {
                            // Could not get process by id
                            // Assume it has already been closed
                            // So we keep it as null and do not return it
                        }
                        if(proc != null)
                        {
                            yield return proc;
                        }
                    }
                }
            }
        }
    }
}
