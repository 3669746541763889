/*
 * Shows a tray notification naming a blocked process, at most one per minute. The minute is also
 * counted from construction, so no notice appears during the first minute after the object is
 * created.
 */
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Sentry;
using System;
using System.Windows;

namespace FenreNix.Blocking
{
    public class BlockingNotification
    {
        private TaskbarIcon notifyIcon;

        private DateTime startTime = DateTime.Now;

        public void Notify(string processName)
        {
            // A call 40 seconds after the last notice returns here without resetting the clock; a
            // call 65 seconds after it shows one.
            if (DateTime.Now.Subtract(startTime) < TimeSpan.FromMinutes(1))
            {
                return;
            }
            try
            {
                // The icon is looked up once in application resources and then reused; any failure
                // in lookup or display is sent to Sentry.
                notifyIcon ??= (TaskbarIcon)Application.Current.TryFindResource("FreedomNotifyIcon");
                notifyIcon.ForceCreate(true);
                notifyIcon.ShowNotification(
                    title: "Freedom",
                    message: $"{processName} has been blocked",
                    icon: NotificationIcon.None);
            }catch(Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            // The clock resets even when showing failed, so a failure still silences notices for
            // the next minute.
            startTime = DateTime.Now;
        }
    }
}
