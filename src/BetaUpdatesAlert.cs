/*
 * Shows the Xceed Toolkit message boxes for the beta updates option, all under one shared title.
 * ConfirmEnable asks before the change is made and returns true only when the user clicks the
 * relabelled Yes button. The other two methods only report an outcome, and their flag picks the
 * wording for turning beta updates on or off. The caller decides which box to show and when.
 */
using System.Windows;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace FenreNix
{
    /// <summary>
    /// Messages shown when the beta updates option is toggled.
    /// </summary>
    internal static class BetaUpdatesAlert
    {
        private const string Title = "Freedom";

        public static bool ConfirmEnable()
        {
            string body =
                "Beta updates give you early access to the new Freedom app before it is released." +
                "\n\nThe beta installs over this version of Freedom and replaces it. Once it has " +
                "installed you cannot switch back by turning this off." +
                "\n\nWindows will ask you to approve a change to Freedom's updater.";

            // The style's setters replace the Yes and No captions, and the style is passed to the
            // Show overload that applies it to this box only.
            var dialogStyle = new Style();
            dialogStyle.Setters.Add(
                new Setter(MessageBox.YesButtonContentProperty, "Get Beta Updates"));
            dialogStyle.Setters.Add(
                new Setter(MessageBox.NoButtonContentProperty, "Cancel"));

            var result = MessageBox.Show(body, Title, MessageBoxButton.YesNo, dialogStyle);
            // Cancel, or closing the box any other way, gives a result other than Yes, so the
            // method returns false.
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Reports that the update channel changed but the setting was not saved, so the menu check
        /// mark may show the opposite state after a restart.
        /// </summary>
        public static void ShowNotPersisted(bool enabling)
        {
            string message = enabling
                ? "Freedom is now set to get beta updates, but your preference could not be " +
                  "saved. If you restart Freedom the menu item may show as off even though " +
                  "beta updates stay on."
                : "Freedom is back on regular updates, but your preference could not be " +
                  "saved. If you restart Freedom the menu item may show as on even though " +
                  "regular updates stay on.";
            MessageBox.Show(
                message +
                "\n\nTurning the option off and on again will put the " +
                "two back in step.",
                Title,
                MessageBoxButton.OK);
        }

        /// <summary>
        /// Reports that the change itself failed; enabling says which direction the user attempted.
        /// </summary>
        public static void ShowFailure(bool enabling)
        {
            string message = enabling
                ? "Freedom could not turn on beta updates. Please try again, or contact " +
                  "support if it keeps failing."
                : "Freedom could not turn off beta updates. Please try again, or contact " +
                  "support if it keeps failing.";
            MessageBox.Show(message, Title, MessageBoxButton.OK);
        }
    }
}
