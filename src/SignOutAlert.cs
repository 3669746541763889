/*
 * Confirmation dialogs built on the Xceed toolkit MessageBox, which is aliased over the WPF one.
 * The log-out and quit helpers pass a button label and a question to ShowConfirmationAlert. That
 * method relabels the Yes and No buttons through a Style and runs the given action only when Yes
 * is chosen.
 */
using System.Windows;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace FenreNix
{
    class SignOutAlert
    {
        /// <summary>
        /// Show alert for logging out of Freedom
        /// </summary>
        public static void ShowSignOutAlert(System.Action action)
        {
            var actionName = "Log Out";
            var message = "Are you sure you want to log out of Freedom?";
            ShowConfirmationAlert(actionName, message, action);
        }

        /// <summary>
        /// Show alert for quitting Freedom
        /// </summary>
        public static void ShowQuitAlert(System.Action action)
        {
            var actionName = "Quit";
            var message = "Are you sure you want to exit Freedom?";
            ShowConfirmationAlert(actionName, message, action);
        }

        /// <summary>
        /// Show confirmation alert and run the action when confirmed
        /// </summary>
        public static void ShowConfirmationAlert(string actionName, string message, System.Action action)
        {
            var alertTitle = "Freedom";

            // A fresh Style on each call sets the captions, so Yes shows the action name (for
            // example, Quit) and No shows Cancel. The returned values are still Yes and No.
            Style style = new Style();
            style.Setters.Add(new Setter(MessageBox.YesButtonContentProperty, actionName));
            style.Setters.Add(new Setter(MessageBox.NoButtonContentProperty, "Cancel"));

            var result = MessageBox.Show(message, alertTitle, MessageBoxButton.YesNo, style);

            // Cancel or closing the dialog returns something other than Yes, so the action is
            // skipped.
            if (result == MessageBoxResult.Yes)
            {
                action();
            }
        }
    }
}
