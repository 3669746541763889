/*
 * Starts and stops a list of blocking strategies together as session state and settings change,
 * and kills whatever process a strategy reports. A change to the session's active, app-blocking or
 * logged-in flags, or to the system-settings or task-manager blocking settings, reevaluates
 * whether blocking should run. Every strategy's ProcessBlocked event goes to one handler, which
 * kills the process and then shows a notification.
 */
using FenreNix.Blocking.Strategies;
using FenreNix.Properties;
using Serilog;
using System.Collections.Generic;

namespace FenreNix.Blocking
{
    public class BlockingController
    {
        private readonly SessionManager sessionManager;
        private readonly BlockingNotification blockingNotification;
        private readonly List<IAppBlockingStrategy> appBlockingStrategies;

        public BlockingController(SessionManager sessionManager, BlockingNotification blockingNotification, List<IAppBlockingStrategy> appBlockingStrategies)
        {
            this.sessionManager = sessionManager;
            this.blockingNotification = blockingNotification;
            this.appBlockingStrategies = appBlockingStrategies;

            // The constructor only subscribes and never calls StartOrStop itself, so no strategy
            // runs until one of the watched properties first changes.
            sessionManager.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(SessionManager.SessionActive)
                    or nameof(SessionManager.BlockApps)
                    or nameof(SessionManager.LoggedIn))
                {
                    StartOrStop();
                }
            };

            Settings.Default.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(Settings.SystemSettingsBlockingEnabled)
                    or nameof(Settings.TaskManagerBlockingEnabled))
                {
                    StartOrStop();
                }
            };

            foreach (var s in appBlockingStrategies)
            {
                s.ProcessBlocked += OnProcessBlocked;
            }
        }

        private void OnProcessBlocked(object sender, ProcessBlockedEventArgs e)
        {
            // UWP apps are shown by their UWP name, other apps by their process name, read before
            // the kill since an exited process has none.
            var name = e.UwpName ?? e.Process.ProcessName;

            // Kill throws if the process has already exited; the exception goes back to the
            // strategy that raised the event.
            e.Process.Kill();

            blockingNotification.Notify(name);
        }


        private void StartOrStop()
        {
            try
            {
                var s = Settings.Default;
                // Blocking runs only when logged in with an active session and at least one kind
                // of blocking on; for example, with BlockApps off but task-manager blocking on,
                // Start is called.
                if (sessionManager.LoggedIn && sessionManager.SessionActive &&
                    (sessionManager.BlockApps || s.SystemSettingsBlockingEnabled || s.TaskManagerBlockingEnabled))
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
            catch (System.Exception e)
            {
                // An exception from one strategy's Start or Stop is logged and swallowed, so
                // strategies later in the list are not reached on that call.
                Log.Error(e, "Exception when starting or stopping Blocking Controller");
            }
        }

        private void Start()
        {
            // No record is kept of whether blocking already runs, so Start or Stop can reach a
            // strategy that is already in that state.
            foreach (var s in appBlockingStrategies)
            {
                s.Start();
            }
        }

        private void Stop()
        {
            foreach (var s in appBlockingStrategies)
            {
                s.Stop();
            }
        }
    }
}
