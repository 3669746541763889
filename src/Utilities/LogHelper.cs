using Sentry;
using Serilog;

namespace FenreNix.Utilities
{
    public static class LogHelper
    {
        /// <summary>
        /// Writes the event to the log and leaves it as a Sentry breadcrumb, so a later error
        /// report shows what led up to it.
        /// </summary>
        public static void LogAndTrackEvent(string eventName)
        {
            Log.Information(eventName);
            SentrySdk.AddBreadcrumb(eventName);
        }
    }
}
