/*
 * Detects blocked desktop processes as they start, through a WMI Win32_ProcessStartTrace
 * subscription, and raises ProcessBlocked with the Process. Each start event is checked in turn
 * against the system-settings switch, the task-manager switch, and then, only while the session
 * blocks apps, the saved blocked-application JSON. Start also polls once so processes already
 * running are reported. Stop both stops and disposes the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using FenreNix.Models;
using FenreNix.Utilities;
using Newtonsoft.Json;
using Serilog;

namespace FenreNix.Blocking.Strategies
{
    public class ProcessWatcherBlockingStrategy : IAppBlockingStrategy
    {
        private readonly ManagementEventWatcher processStartTraceEventWatcher;
        public event EventHandler<ProcessBlockedEventArgs> ProcessBlocked;
        /// <summary>
        /// A start of either name closes the control panel when system-settings blocking is on;
        /// lookups in both sets are case-sensitive.
        /// </summary>
        private readonly HashSet<string> controlPanelProcess = new HashSet<string> { "explorer", "dllhost" };
        private readonly HashSet<string> taskManagerProcess = new HashSet<string> { "Taskmgr", "perfmon", "mmc" };

        public ProcessWatcherBlockingStrategy()
        {
            processStartTraceEventWatcher = new ManagementEventWatcher(
                new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
            processStartTraceEventWatcher.EventArrived += new EventArrivedEventHandler(OnNewProcess);
        }

        private void OnNewProcess(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // ProcessName carries the extension, so "Taskmgr.exe" becomes "Taskmgr" before the
                // set lookups.
                var processName = Path.GetFileNameWithoutExtension((string)e.NewEvent.Properties["ProcessName"].Value);
                var pid = (UInt32)e.NewEvent.Properties["ProcessId"].Value;

                // This branch does not return, so an explorer or dllhost start still runs through
                // the checks below.
                if (controlPanelProcess.Contains(processName) && Properties.Settings.Default.SystemSettingsBlockingEnabled)
                {
                    ControlPanelUtility.Close();
                }

                // Throws if the process has already exited; the catch below logs it and nothing is
                // raised.
                var process = System.Diagnostics.Process.GetProcessById((int)pid);

                if (Properties.Settings.Default.SystemSettingsBlockingEnabled && processName == "SystemSettings")
                {
                    ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = process });
                    return;
                }

                if (Properties.Settings.Default.TaskManagerBlockingEnabled && taskManagerProcess.Contains(processName))
                {
                    ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = process });
                    return;
                }

                if (!SessionManager.Instance.BlockApps) return;

                // Settings are parsed on every event, so edits apply from the next process start
                // without restarting the watcher.
                var applications = JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Properties.Settings.Default.BlockedWindowsApplications);

                // The event is raised only when the path from ProcessUtility.GetProcessPath is a
                // key of that dictionary.
                if (applications.ContainsKey(ProcessUtility.GetProcessPath(process)))
                {
                    ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = process });
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Exception on Process Watcher");
            }
        }

        private void PollAppsOnce()
        {
            try
            {
                foreach (var process in BlockingCommon.GetBlockedProcessesByPolling())
                {
                    ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = process });
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Exception on Process Polling");
            }
        }

        /// <summary>
        /// The watcher starts before the one-off poll, so a process starting during the poll is
        /// still delivered by WMI.
        /// </summary>
        public void Start()
        {
            processStartTraceEventWatcher?.Start();
            PollAppsOnce();
        }

        /// <summary>
        /// The watcher is disposed as well as stopped, and the readonly field is never replaced.
        /// </summary>
        public void Stop()
        {
            processStartTraceEventWatcher?.Stop();
            processStartTraceEventWatcher?.Dispose();
        }
    }
}
