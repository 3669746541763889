/*
 * Asks the user to upgrade when they use a locked feature, parenting the question to a throwaway
 * window. On Yes it records a Sentry breadcrumb and opens the upgrade page, with query parameters
 * naming the feature and the running assembly's file version.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Sentry;

namespace FenreNix
{
    class BlockedFeatureAlert
    {
        public static void ShowUpgradeAlert(string featureName, string featureDescription)
        {
            // A 1x1 transparent, borderless window at the top-left corner that stays off the
            // taskbar; it exists only to own the message box below.
            var alertWindow = new Window
            {
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                Top = 0,
                Left = 0,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false
            };
            alertWindow.Show();

            string caption = "Upgrade to use this feature";
            string messageBoxText = string.Format("To {0} and get access to other features, please upgrade your account. Would you like to upgrade now?", featureDescription);
 
            // Messagebox is parented to new window to force onto taskbar for notifications
            MessageBoxResult messageBoxResult = MessageBox.Show(alertWindow, messageBoxText, caption, MessageBoxButton.YesNo);
            // The owner window is closed as soon as the modal box returns, whatever the answer.
            alertWindow.Close();

            if (messageBoxResult == MessageBoxResult.Yes)
            {
                string breadcrum = featureName + " Feature";
                SentrySdk.AddBreadcrumb(
                    message: "Upgrade Link Click - " + breadcrum
                );

                string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                // The feature text is URI-escaped but the version is inserted as it is; for
                // example, featureName "Scheduling" gives utm_content=Scheduling%20Feature.
                var paramString = string.Format("?utm_source=desktop&utm_medium=win&utm_content={0}&utm_campaign={1}", Uri.EscapeUriString(breadcrum), version);
                PageLoader.OpenURL(RemoteConfig.FreedomURI + "upgrade" + paramString);
            }
        }
    }
}
