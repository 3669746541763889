/*
 * Builds the tray's Start Session submenu from recently used session lengths and starts a blocking
 * session for the selected devices and blocklists. The constructor finds the named submenus in the
 * tray icon's context menu and creates the device and blocklist view models on them. Recent
 * lengths are stored in RecentSessionTimesUsed, oldest first, and the last entry is the last used.
 * Choosing a length, from the menu or from the custom-length window that binds to this object,
 * runs StartSession. That method checks both selections, moves the length to the end of the saved
 * list and sends the request; a successful request triggers an immediate status poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenreNix.Models;
using FenreNix.Utilities;
using H.NotifyIcon;
using Sentry;
using Serilog;

namespace FenreNix
{
    public class StartSessionViewModel : INotifyPropertyChanged
    {
        // View object references
        private SessionManager sessionManager;
        public AuthController authController;
        private bool startSessionEnabled;
        private MenuItem startSessionMenuItem;
        private MenuItem customLengthMenuItem;
        private DeviceSelectionViewModel deviceSelectionViewModel;
        public BlocklistSelectionViewModel blocklistSelectionViewModel;

        /// <summary>
        /// Takes its submenus from the tray icon's menu and builds the Start Session submenu once.
        /// </summary>
        public StartSessionViewModel()
        {
            sessionManager = SessionManager.Instance;
            // FindLogicalNode returns null when no element has the given name, so the tray menu
            // must declare StartSessionMenuItem, DevicesMenuItem and BlocklistsMenuItem.
            var trayMenu = ((TaskbarIcon)Application.Current.FindResource("FreedomNotifyIcon")).ContextMenu;
            startSessionMenuItem = (MenuItem)LogicalTreeHelper.FindLogicalNode(trayMenu, "StartSessionMenuItem");
            customLengthMenuItem = new MenuItem { Header = "Custom Length...", Command = AddCustomTimeCommand };
            deviceSelectionViewModel = new DeviceSelectionViewModel((MenuItem)LogicalTreeHelper.FindLogicalNode(trayMenu, "DevicesMenuItem"));
            blocklistSelectionViewModel = new BlocklistSelectionViewModel((MenuItem)LogicalTreeHelper.FindLogicalNode(trayMenu, "BlocklistsMenuItem"));
            // The menu is built once here and rebuilt after each session start changes the recent
            // list.
            UpdateStartSessionMenu();
        }

        // Publics
        public bool StartSessionEnabled
        {
            get { return startSessionEnabled; }
            // Disabling also closes an open custom-length window; Invoke does that on the UI
            // thread.
            set
            {
                startSessionEnabled = value;
                if (!startSessionEnabled)
                {
                    // close custom timer window is open
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        if (Application.Current.Windows.OfType<CustomSessionLengthWindow>().Any())
                        {
                            Application.Current.Windows.OfType<CustomSessionLengthWindow>().First().Close();
                        }
                    });
                }

                this.NotifyPropertyChanged("StartSessionEnabled");
            }
        }

        /// <summary>
        /// Both updates start without being awaited, so this returns before either fetch completes.
        /// </summary>
        public void UpdateDeviceAndBlocklistInfo()
        {
            // Call APIs of components instead of duplicating
            blocklistSelectionViewModel.UpdateBlocklistInfo(null, null);
            deviceSelectionViewModel.UpdateDeviceInfo(null, null);
        }

        /// <summary>
        /// Returns the saved lengths in minutes, oldest first. A null setting gives the defaults,
        /// whose last entry makes 2 minutes the last used. A read exception is only logged and
        /// leaves an empty list.
        /// </summary>
        private List<int> RecentSessionTimes()
        {
            List<int> recentTimes = new List<int>();
            ArrayList times = new ArrayList();
            try
            {
                times = Properties.Settings.Default.RecentSessionTimesUsed;
            }
            catch (Exception ex)
            {
                Log.Debug("Exception: " + ex);
            }

            if (times == null)
            {
                recentTimes = new List<int>
                {
                    15,
                    25,
                    30,
                    60,
                    2
                };
            }
            else
            {
                // Each stored element is unboxed to int.
                foreach (int item in times)
                {
                    recentTimes.Add(item);
                }
            }

            Log.Debug("Times: " + times);
            Log.Debug("List Times: " + recentTimes);

            return recentTimes;
        }

        public void UpdateStartSessionMenu()
        {
            // Read selected times from local storage
            List<int> recentTimes = this.RecentSessionTimes();
            
            startSessionMenuItem.Items.Clear();

            MenuItem menuItem = new MenuItem();
            // The last entry is shown on top; with the defaults this is "2 minutes (Last Used)"
            // and its parameter is 2.
            int lastUsedTime = recentTimes.Last();
            menuItem.Header = this.FormatTime(lastUsedTime) + " (Last Used)";
            menuItem.Command = this.StartSessionCommand;
            menuItem.CommandParameter = lastUsedTime;
            startSessionMenuItem.Items.Add(menuItem);
            startSessionMenuItem.Items.Add(new Separator());

            // Sorts every entry except the last, and the loop lists only those. For example, [25,
            // 30, 60, 2, 15] gives 15 on top and then 2 minutes, 25 minutes, 30 minutes and 1
            // hour. The saved setting is not reordered.
            recentTimes.Sort(0, recentTimes.Count - 1, null);
            for (int i = 0; i < (recentTimes.Count - 1); i++)
            {
                MenuItem m = new MenuItem();
                int minutes = recentTimes[i];
                m.Header = this.FormatTime(minutes);
                m.Command = this.StartSessionCommand;
                m.CommandParameter = minutes;
                startSessionMenuItem.Items.Add(m);
            }

            startSessionMenuItem.Items.Add(new Separator());
            startSessionMenuItem.Items.Add(this.customLengthMenuItem);
        }

        public ICommand StartSessionCommand
        {
            get { return new DelegateCommand(this.StartSession); }
        }

        /// <summary>
        /// state is the boxed minute count from the clicked item. The custom window is closed
        /// before any check, so it closes even when no session starts.
        /// </summary>
        private void StartSession(object state)
        {
            // close custom timer window is open
            if (Application.Current.Windows.OfType<CustomSessionLengthWindow>().Any())
            {
                Application.Current.Windows.OfType<CustomSessionLengthWindow>().First().Close();
            }

            Log.Debug("Start Session: " + state + " minutes");

            if (state == null)
            {
                return;
            }

            // Either empty selection shows an alert and sends nothing.
            if (deviceSelectionViewModel.SelectedItems.Count() == 0)
            {
                this.ShowAlert("No Devices Selected", "device");
                return;
            }

            if (blocklistSelectionViewModel.SelectedItems.Count() == 0)
            {
                this.ShowAlert("No Blocklists Selected", "blocklist");
                return;
            }

            int sessionTime = (int) state;
            // The recent list is updated before the request, so a length is recorded even if the
            // request later fails or is sent to the dashboard.
            this.UpdateSessionTimes(sessionTime: sessionTime);
            this.SendStartSessionRequest(sessionTime: sessionTime);
        }

        private async void SendStartSessionRequest(int sessionTime)
        {
            // A non-premium account asking for more than two hours (120 minutes) opens the
            // dashboard instead, and no request is sent.
            if (sessionManager.AccountType != "premium" && sessionTime > 120)
            {
                // For example, 150 minutes on a non-premium account opens the dashboard with this
                // device's ID and returns.
                PageLoader.OpenURL(
                    string.Format(
                        "{0}dashboard?utm_source=winapp&utm_campaign=session_time_limit&device_id={1}&event=freemium-session-time-limit",
                        RemoteConfig.FreedomURI,
                        sessionManager.DeviceID
                    )
                );
                return;
            }

            // Convert from minutes to seconds
            var body = new StartSessionRequest
            {
                Duration = sessionTime * 60,
                StartTime = "now",
                DeviceIds = deviceSelectionViewModel.SelectedItems,
                FilterListIds = blocklistSelectionViewModel.SelectedItems
            };

            // A false result ends the method with no message and no poll.
            bool successfulResponse = await ApiService.StartSession(body);
            if (successfulResponse)
            {
                SentrySdk.AddBreadcrumb(
                    message: "Block Scheduled in App - Immediate",
                    data: new Dictionary<string, string>
                    {
                        ["sessionTime"] = (sessionTime * 60).ToString()
                    }
                );

                Log.Debug("Start Session, firing poll server");
                // Manually trigger sync with server to get updated session status and show status menu item
                LogHelper.LogAndTrackEvent(eventName: "Polling called from new session");
                // Polls now, without waiting for the session manager's regular poll, so that the
                // running session shows up.
                sessionManager.PollSessionStatus(null, null);
            }
        }

        /// <summary>
        /// Moves sessionTime to the end of the saved list. Starting 30 with [15, 25, 30, 60, 2]
        /// removes 30 and appends it, giving [15, 25, 60, 2, 30]. Starting 45 finds no match, so
        /// the oldest entry is dropped, giving [25, 30, 60, 2, 45].
        /// </summary>
        private void UpdateSessionTimes(int sessionTime)
        {
            // Read selected times from local storage
            List<int> recentTimes = this.RecentSessionTimes();

            // Get rid of times same as current one
            ArrayList updatedTimes = new ArrayList();
            foreach (int time in recentTimes)
            {
                if (sessionTime != time)
                {
                    updatedTimes.Add(time);
                }
            }

            // If the lists are the same, we didn't have a duplicate, so remove the time beyond our limit
            if (recentTimes.Count == updatedTimes.Count)
            {
                updatedTimes.RemoveAt(0);
            }

            // Add new time and save
            updatedTimes.Add(sessionTime);
            Properties.Settings.Default.RecentSessionTimesUsed = updatedTimes;
            Properties.Settings.Default.Save();
            // Override last used time to reflect in the UI now
            this.UpdateStartSessionMenu();
        }

        public ICommand AddCustomTimeCommand
        {
            get { return new DelegateCommand(this.AddCustomTime); }
        }

        /// <summary>
        /// Opens at most one custom-length window, starting at the last used length; a second
        /// request brings the open one to the front.
        /// </summary>
        private void AddCustomTime(object state)
        {
            Log.Debug("Pop up custom time window");
            if (!Application.Current.Windows.OfType<CustomSessionLengthWindow>().Any())
            {
                CustomSessionLengthWindow customSessionLengthWindow =
                    new CustomSessionLengthWindow(RecentSessionTimes().Last());
                // Inherit bindings to menu buttons
                customSessionLengthWindow.DataContext = this;
                customSessionLengthWindow.Show();
            }
            else
            {
                // Make sure we're in focus
                Application.Current.Windows.OfType<CustomSessionLengthWindow>().First().Activate();
            }
        }

        // Time formatter
        private string FormatTime(int time)
        {
            // For example, 90 gives "1 hour, 30 minutes", 120 gives "2 hours" and 61 gives "1
            // hour, 1 minute".
            int min = time % 60;
            int hour = time / 60;
            List<string> output = new List<string>();
            
            if (time == 0)
            {
                // 0's are used for indefinite session lengths
                return "0 minutes";
            }

            if (hour == 1)
            {
                output.Add("1 hour");
            }
            else if (hour != 0)
            {
                output.Add(hour.ToString() + " hours");
            }

            if (min == 1)
            {
                output.Add("1 minute");
            }
            else if (min != 0)
            {
                output.Add(min.ToString() + " minutes");
            }

            return string.Join(", ", output);
        }

        // Show alert helper
        private void ShowAlert(string title, string itemType)
        {
            // Same throwaway 1x1 owner window as the upgrade alert, closed once the modal box
            // returns.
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

            string messageBoxText = string.Format("To start a session, you must have a least one {0} selected", itemType);
            MessageBox.Show(alertWindow, messageBoxText, title);
            alertWindow.Close();
        }

        // Notifications
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
