/*
 * Carries the process a strategy wants blocked, plus a display name for UWP apps that stays null
 * for others.
 */
using System;
using System.Diagnostics;

namespace FenreNix.Blocking.Strategies
{
    public class ProcessBlockedEventArgs : EventArgs
    {
        public Process Process { get; set; }

        public string UwpName { get; set; } = null;
    }
}
