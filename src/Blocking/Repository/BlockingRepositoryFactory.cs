/*
 * Chooses the repository on each call: the UWP-aware one when that API is available, else the
 * Process-based one.
 */
using FenreNix.Utilities;

namespace FenreNix.Blocking.Repository
{
    public class BlockingRepositoryFactory
    {
        public static IBlockingRepository Get()
        {
            if (WindowsVersionUtility.IsUwpApiAvailable())
            {
                return new BlockingRepositoryUwp();
            }

            return new BlockingRepository();
        }
    }
}
