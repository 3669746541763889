using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace FenreNix.Utilities
{
    /// <summary>
    /// A DispatcherTimer that can also run an async TickTask. A tick that comes while the previous
    /// TickTask is still running is skipped, so the task never overlaps itself.
    /// </summary>
    public class SmartDispatcherTimer : DispatcherTimer
    {
        private bool tickTaskRunning;

        public Func<Task> TickTask { get; set; }

        public SmartDispatcherTimer(DispatcherPriority priority) : base(priority)
        {
            Tick += async (sender, e) =>
            {
                if (TickTask == null || tickTaskRunning)
                {
                    return;
                }

                tickTaskRunning = true;
                try
                {
                    await TickTask();
                }
                finally
                {
                    tickTaskRunning = false;
                }
            };
        }
    }
}
