/*
 * Contract shared by the strategies: Start and Stop detection, raising ProcessBlocked for matches.
 */
using System;

namespace FenreNix.Blocking.Strategies
{
    public interface IAppBlockingStrategy
    {
        event EventHandler<ProcessBlockedEventArgs> ProcessBlocked;
        void Start();
        void Stop();
    }
}
