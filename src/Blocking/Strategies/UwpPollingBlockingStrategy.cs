/*
 * Finds blocked packaged apps by polling on a System.Timers.Timer. On each tick, while the session
 * blocks apps, it gathers the AppUserModelIds of UWP entries from the saved blocked-application
 * JSON. It then walks the packaged processes and raises ProcessBlocked with the process and the
 * app's display name for each match. A blocked app that stays open is reported again on every
 * tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using FenreNix.Models;
using Newtonsoft.Json;
using Serilog;
using SystemProcess = System.Diagnostics.Process;
using UwpProcess = global::Windows.System.Diagnostics.ProcessDiagnosticInfo;

namespace FenreNix.Blocking.Strategies
{
    public class UwpPollingBlockingStrategy : IAppBlockingStrategy
    {
        public event EventHandler<ProcessBlockedEventArgs> ProcessBlocked;

        /// <summary>
        /// The interval is in milliseconds: 5 * 1000 = 5000, so ticks come about five seconds apart
        /// between Start and Stop.
        /// </summary>
        private Timer timer = new Timer(5 * 1000);

        public UwpPollingBlockingStrategy()
        {
            timer.Elapsed += PollUwpProcesses;
        }

        private void PollUwpProcesses(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!SessionManager.Instance.BlockApps) return;

                var applicationIds = new HashSet<string>(
                    JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Properties.Settings.Default.BlockedWindowsApplications).Values
                               .Where(it => it.IsUWP)
                               .Select(it => it.AppUserModelId));
                // With no UWP entries the process scan is skipped entirely.
                if (applicationIds.Count == 0) return;

                foreach (var uwpProcessInfo in UwpProcess.GetForProcesses().Where(it => it.IsPackaged))
                {
                    // Only the first app info of each process is compared against the ids.
                    var app = uwpProcessInfo.GetAppDiagnosticInfos()?.FirstOrDefault();
                    if (app != null && applicationIds.Contains(app.AppInfo.AppUserModelId))
                    {
                        var process = SystemProcess.GetProcessById((int)uwpProcessInfo.ProcessId);
                        ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = process, UwpName = app.AppInfo.DisplayInfo.DisplayName });
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Exception on Uwp Polling");
            }
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }
    }
}
