/*
 * Opens a URL through the shell so the system's default handler takes it; any failure is sent to
 * Sentry instead of being thrown.
 */
using Sentry;
using System;

namespace FenreNix
{
    public static class PageLoader
    {
        public static void OpenURL(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }
        }
    }
}
