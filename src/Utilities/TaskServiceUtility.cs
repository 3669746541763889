using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Sentry;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// A scheduled task starts the app with --check-is-running at logon and every few minutes, so
    /// a session goes on being enforced when the app was closed.
    /// </summary>
    public static class TaskServiceUtility
    {
        private const string TaskName = "Freedom Check Is Running";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

        public static void Initialize()
        {
            try
            {
                using (var taskService = new TaskService())
                {
                    var definition = taskService.NewTask();
                    definition.RegistrationInfo.Description = "Reopens Freedom during a session";
                    var trigger = new LogonTrigger { UserId = Environment.UserDomainName + "\\" + Environment.UserName };
                    trigger.Repetition.Interval = CheckInterval;
                    definition.Triggers.Add(trigger);
                    definition.Actions.Add(new ExecAction(Environment.ProcessPath, "--check-is-running", AppContext.BaseDirectory));
                    definition.Settings.DisallowStartIfOnBatteries = false;
                    definition.Settings.StopIfGoingOnBatteries = false;
                    taskService.RootFolder.RegisterTaskDefinition(TaskName, definition);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when registering the scheduled task");
                SentrySdk.CaptureException(e);
            }
        }

        /// <summary>
        /// True when no other instance runs in this Windows session and the last poll saw a
        /// session.
        /// </summary>
        public static bool ShouldAppBeOpened()
        {
            var current = Process.GetCurrentProcess();
            var otherInstanceRunning = Process.GetProcessesByName(current.ProcessName)
                .Any(it => it.SessionId == current.SessionId && it.Id != current.Id);
            return !otherInstanceRunning && Properties.Settings.Default.IsSessionActive;
        }
    }
}
