/*
 * Window for viewing and editing the list of allowed websites. It loads the stored list once and
 * shows it sorted as checked rows. Each change, whether a removal through a checkbox or an
 * addition through SiteInputPopup, saves the whole list and asks SessionManager to refresh
 * blocking before the rows are redrawn. Adding is refused while locked mode applies, and an
 * addition made outside a session offers to turn exceptions on.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Serilog;

namespace FenreNix
{
    public partial class WhitelistEditor : Window
    {
        /// <summary>
        /// Supplies the locked-mode, session and whitelisting flags that the add path checks.
        /// </summary>
        private StatusViewModel statusViewModel;

        /// <summary>
        /// Working copy of the stored list; it is edited in place and saved whole after each
        /// change.
        /// </summary>
        public System.Collections.Generic.List<string> whitelist;
        private const string lockedModeMessage = "With locked mode enabled, website exceptions can not be added until your blocking session ends.";

        public WhitelistEditor(StatusViewModel statusViewModel)
        {
            InitializeComponent();
            this.statusViewModel = statusViewModel;
            whitelist = SiteWhitelist.Stored();
            UpdateList();
        }

        /// <summary>
        /// Saving alone does not change blocking; UpdateBlock applies the new list.
        /// </summary>
        private void SaveWhitelist(System.Collections.Generic.List<string> whitelist)
        {
            SiteWhitelist.Save(whitelist);
            SessionManager.Instance.UpdateBlock();
        }

        /// <summary>
        /// Rebuilds the rows from scratch each time. Every entry starts checked and enabled, and
        /// the rows are shown ordered by site text.
        /// </summary>
        private void UpdateList()
        {
            Log.Debug("INFO: Whitelisted sites: " + string.Join(", ", whitelist));
            var sites = new System.Collections.Generic.List<SiteListItem>();
            foreach (var site in whitelist)
            {
                sites.Add(new SiteListItem(true, site, true));
            }
            listBox.ItemsSource = sites.OrderBy(site => site.Text);
        }

        /// <summary>
        /// Every row is shown checked, so a checkbox change means removal: the site is dropped, the
        /// list is saved, and the rows are rebuilt without it.
        /// </summary>
        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var source = (CheckBox)e.Source;
            var item = (SiteListItem)source.DataContext;

            whitelist.Remove(item.Text);

            SaveWhitelist(whitelist);

            UpdateList();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            PageLoader.OpenURL(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void AddSiteButton_Click(object sender, RoutedEventArgs e)
        {
            // Locked mode: while strong-mode items are disabled and exceptions are enabled, adding
            // is refused with an alert.
            if (!statusViewModel.StrongModeItemsEnabled && statusViewModel.WhitelistingEnabled)
            {
                ShowLockedModeAlert();
            }
            else
            {
                var input = ShowRequestSiteAlert("");
                if (string.IsNullOrEmpty(input)) return;

                // The prompt returns the raw text; normalizing it here means the duplicate check
                // compares normalized forms.
                var site = SiteWhitelist.NormalizeSite(input);

                if (whitelist.Contains(site)) return;

                whitelist.Add(site);
                SaveWhitelist(whitelist);
                UpdateList();

                // After an addition made outside a session, the user is offered to enable
                // exceptions if they are off.
                if (!statusViewModel.SessionActive && !statusViewModel.WhitelistingEnabled)
                {
                    ShowEnableWhitelistingAlert();
                }
            }
        }

        /// <summary>
        /// Returns null on cancel or empty input. Invalid input shows an alert and reopens the
        /// prompt pre-filled with the same text, recursing until the user enters a valid site or
        /// cancels.
        /// </summary>
        private string ShowRequestSiteAlert(string site)
        {
            var popup = new SiteInputPopup { siteTextBox = { Text = site } };
            popup.ShowDialog();

            var input = popup.result;
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            var valid = SiteWhitelist.ValidSite(input);
            if (!valid)
            {
                ShowInvalidSiteAlert(input);
                return ShowRequestSiteAlert(input);
            }

            return input;
        }

        /// <summary>
        /// Only Yes turns exceptions on; No returns without changing anything.
        /// </summary>
        private void ShowEnableWhitelistingAlert()
        {
            var caption = "Freedom";
            var message = "Website exceptions are not currently enabled, would you like to enable them?";
            var styleForMessageBox = new Style();
            styleForMessageBox.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonContentProperty, "Yes"));
            styleForMessageBox.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.NoButtonContentProperty, "No"));

            var result = Xceed.Wpf.Toolkit.MessageBox.Show(message, caption, MessageBoxButton.YesNo, styleForMessageBox);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            statusViewModel.WhitelistingEnabled = true;
        }

        private void ShowInvalidSiteAlert(string input)
        {
            var caption = "Freedom";
            var message = input + " is not a valid domain. Please enter a valid domain name such as gmail.com or docs.google.com.";
            var styleForMessageBox = new Style();
            styleForMessageBox.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonContentProperty, "Ok"));

            Xceed.Wpf.Toolkit.MessageBox.Show(message, caption, MessageBoxButton.OK, styleForMessageBox);
        }

        private void ShowLockedModeAlert()
        {
            var caption = "Freedom";
            var styleForMessageBox = new Style();
            styleForMessageBox.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonContentProperty, "Ok"));

            Xceed.Wpf.Toolkit.MessageBox.Show(lockedModeMessage, caption, MessageBoxButton.OK, styleForMessageBox);
        }
    }

    /// <summary>
    /// Row data for the list box: the checkbox state, the site text and whether the row can be
    /// used.
    /// </summary>
    public class SiteListItem
    {
        public bool Checked { get; set; }
        public string Text { get; set; }
        public bool Enabled { get; set; }

        public SiteListItem(bool check, string text, bool enabled)
        {
            Checked = check;
            Text = text;
            Enabled = enabled;
        }

        public override string ToString()
        {
            return $"SiteListItem: checked: {Checked}, text: {Text}";
        }
    }
}
