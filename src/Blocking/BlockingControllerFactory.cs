/*
 * Picks the blocking strategies for the current process rights and Windows version and wires them
 * into a BlockingController. With administrator rights it uses watcher strategies, and otherwise
 * polling ones. A UWP strategy of the same kind is added only where the UWP API is available, so
 * the list holds one or two strategies.
 */
using FenreNix.Blocking.Strategies;
using System.Collections.Generic;
using FenreNix.Utilities;

namespace FenreNix.Blocking
{
    public class BlockingControllerFactory
    {
        public static BlockingController GetBlockingController(SessionManager sessionManager, BlockingNotification blockingNotification)
        {
            var strategies = new List<IAppBlockingStrategy>();
            var isUwp = WindowsVersionUtility.IsUwpApiAvailable();
            if (WindowsVersionUtility.IsAdministrator)
            {
                strategies.Add(new ProcessWatcherBlockingStrategy());
                if (isUwp)
                {
                    strategies.Add(new UwpWatcherBlockingStrategy());
                }
            }
            else
            {
                strategies.Add(new ProcessPollingBlockingStrategy());
                if (isUwp)
                {
                    strategies.Add(new UwpPollingBlockingStrategy());
                }
            }
            return new BlockingController(sessionManager, blockingNotification, strategies);
        }
    }
}
