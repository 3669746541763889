/*
 * Checks running processes against the blocked lists every 2.5 seconds and raises ProcessBlocked
 * for each match. Start and Stop only toggle the timer, and the Elapsed subscription lasts for the
 * object's lifetime.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.Timers;
using Timer = System.Timers.Timer;

namespace FenreNix.Blocking.Strategies
{
    public class ProcessPollingBlockingStrategy : IAppBlockingStrategy
    {
        public event EventHandler<ProcessBlockedEventArgs> ProcessBlocked;

        /// <summary>
        /// System.Timers raises Elapsed on the thread pool with AutoReset on, so a scan that runs
        /// longer than 2.5 seconds can overlap the next one.
        /// </summary>
        private Timer timer = new Timer(2500);

        public ProcessPollingBlockingStrategy()
        {
            timer.Elapsed += PollProcesses;
        }

        private void PollProcesses(object sender, ElapsedEventArgs e)
        {
            try
            {
                // An exception from the scan or from a handler ends this tick's loop, and the
                // remaining matches wait for the next tick.
                foreach (var p in BlockingCommon.GetBlockedProcessesByPolling())
                {
                    ProcessBlocked?.Invoke(this, new ProcessBlockedEventArgs { Process = p });
                }
            }catch(Exception ex)
            {
                Log.Error(ex, "Exception on Process Polling");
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
