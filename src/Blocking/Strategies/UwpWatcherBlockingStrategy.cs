/*
 * Reacts to packaged apps being added, through an AppDiagnosticInfoWatcher, instead of polling.
 * For an added app whose AppUserModelId is a key in the saved blocked-application JSON, it waits
 * and then reads each resource group's processes. It raises ProcessBlocked for each process with
 * the app's display name and retries while a group reports none.
 */
using System;
using FenreNix.Models;
using Newtonsoft.Json;
using Process = System.Diagnostics.Process;
using Serilog;
using UwpProcess = global::Windows.System.Diagnostics.ProcessDiagnosticInfo;
using UwpAppDiagnosticInfo = global::Windows.System.AppDiagnosticInfo;
using UwpAppDiagnosticInfoWatcher = global::Windows.System.AppDiagnosticInfoWatcher;
using UwpAppDiagnosticInfoWatcherEventArgs = global::Windows.System.AppDiagnosticInfoWatcherEventArgs;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace FenreNix.Blocking.Strategies
{
    public class UwpWatcherBlockingStrategy : IAppBlockingStrategy
    {
        private readonly UwpAppDiagnosticInfoWatcher uwpWatcher;
        public event EventHandler<ProcessBlockedEventArgs> ProcessBlocked;
        private readonly TimeSpan retryDelay;
        /// <summary>
        /// Extra attempts after the first, as counted by the loop condition below.
        /// </summary>
        private const int RETRY_COUNT = 3;

        public UwpWatcherBlockingStrategy()
        {
            this.retryDelay = TimeSpan.FromSeconds(5);
            uwpWatcher = UwpAppDiagnosticInfo.CreateWatcher();
            uwpWatcher.Added += OnNewUwpProcess;
        }

        /// <summary>
        /// Async void handler: nothing awaits it, so the catch below is the only place its
        /// exceptions surface.
        /// </summary>
        private async void OnNewUwpProcess(UwpAppDiagnosticInfoWatcher sender, UwpAppDiagnosticInfoWatcherEventArgs args)
        {
            try
            {
                if (!SessionManager.Instance.BlockApps) return;

                var applications = JsonConvert.DeserializeObject<Dictionary<string, WindowsApplication>>(Properties.Settings.Default.BlockedWindowsApplications);

                // Matched by AppUserModelId, while the process watcher looks up executable paths
                // in the same dictionary.
                if (applications.ContainsKey(args.AppDiagnosticInfo.AppInfo.AppUserModelId))
                {
                    foreach (var resourceGroup in args.AppDiagnosticInfo.GetResourceGroups())
                    {
                        var currentRetry = 0;
                        bool successfulRetrieval = false;
                        // The post-increment keeps the loop going for currentRetry 0, 1 and 2, so
                        // a group with no processes is read up to four times, each after a 5 s
                        // delay, about 20 s in all.
                        do
                        {
                            // The delay might potentially avoid making all of the following calls in the retry logic within a very short time frame.
                            await Task.Delay(this.retryDelay);
                            var processes = resourceGroup.GetProcessDiagnosticInfos();
                            foreach (var process in processes)
                            {
                                var systemProcess = Process.GetProcessById((int)process.ProcessId);
                                ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = systemProcess, UwpName = args.AppDiagnosticInfo.AppInfo.DisplayInfo.DisplayName });
                            }
                            // Any process found ends the loop after being reported on that
                            // attempt.
                            successfulRetrieval = processes.Count != 0;
                        }
                        while (currentRetry++ < RETRY_COUNT && !successfulRetrieval);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Exception on Uwp Watcher");
            }
        }

        public void Start()
        {
            uwpWatcher?.Start();
        }

        public void Stop()
        {
            // Exceptions from stopping the watcher are swallowed, so Stop does not throw.
            try
            {
                uwpWatcher?.Stop();
            }
            catch
            {
                // Not sure what we can do here? This might indicate a bug in the UwpWatcher.
                // Put it in a try-catch to get rid of the exception for now.
            }
        }
    }
}
