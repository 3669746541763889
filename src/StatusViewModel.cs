/*
 * Exposes the app's status and settings to the tray menu and settings windows as bindable
 * properties. It reads session state from the SessionManager singleton, loads each user setting
 * from Properties.Settings during construction, and writes a setting back through
 * SettingsHelper.SaveSettings whenever its setter runs. The constructor adds three PropertyChanged
 * handlers that turn SessionManager and StartSessionViewModel changes into this class's own
 * notifications. These handlers also recompute which menu items stay editable while a session is
 * running. Commands open windows or web pages, sync with the server, and switch the update channel
 * through UpdateChannelManager, restoring the toggle when the switch does not go through.
 */
using System;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using Serilog;
using Sentry;
using FenreNix.Utilities;
using FenreNix.Views;
using FenreNix.Properties;
using FenreNix.Controllers.BrowserUIAModels;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace FenreNix
{
    /// <summary>
    /// View model behind the status menu. It also serves as the DataContext of the windows its
    /// commands open, so those windows bind to the same instance and see the same settings.
    /// </summary>
    public class StatusViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created in the constructor and handed the SessionManager's authController. Its
        /// StartSessionEnabled change is re-raised here as StartSessionEnabled, and
        /// UpdateStartSessionMenuState drives it from the login state.
        /// </summary>
        public StartSessionViewModel startSessionViewModel;

        /// <summary>
        /// Shared singleton that holds the session, login and blocklist state. Most read-only
        /// properties below read straight through to it rather than caching a value.
        /// </summary>
        private SessionManager sessionManager = SessionManager.Instance;

        private bool whitelistingEnabled;

        private bool runOnStartup;

        private bool runOnStartupModificationEnabled;

        private bool strongModeEnabled;

        private bool taskManagerBlockingEnabled;

        private bool sessionEndSoundEnabled;

        private bool sessionStartSoundEnabled;

        private bool nonProxyModeEnabled;

        private bool systemSettingsBlockingEnabled;

        private bool sessionNotificationsEnabled;

        /// <summary>
        /// True when the items tied to strong mode may be changed. It is false only while strong
        /// mode is on and a session is active.
        /// </summary>
        private bool strongModeItemsEnabled;

        private bool taskManagerBlockingItemEnabled;

        private bool systemSettingsBlockingItemEnabled;

        private bool blockFullscreenBrowsersEnabled;

        private bool legacyInputBlockingEnabled;

        /// <summary>
        /// Mirrors the update channel the user picked. ReadBetaChannelSelection sets it at
        /// construction, and the BetaChannelEnabled setter or RevertBetaChannelSelection change it
        /// later.
        /// </summary>
        private bool betaChannelEnabled;

        /// <summary>
        /// Set for the whole run of ApplyBetaChannelSelection, so a second toggle made while a
        /// channel switch is still in progress is rolled back instead of starting another switch.
        /// </summary>
        private bool applyingBetaChannel;

        private Visibility syncFreedomVisible;

        private bool trialSessionsVisible;

        private bool upgradeAccountVisible;

        /// <summary>
        /// Holds SessionManager.SessionActive as it stood after the most recent SessionActive
        /// notification.
        /// </summary>
        private bool sessionWasActive;

        /// <summary>
        /// Tray icon resolved from application resources the first time a session notification is
        /// shown, then reused.
        /// </summary>
        private TaskbarIcon notifyIcon;

        /// <summary>
        /// One-shot timer: it fires once, three minutes after construction, then stops itself.
        /// </summary>
        private DispatcherTimer enableQuitByDefaultTimer;

        /// <summary>
        /// Chooses between the two tray icon images in StatusIconPath. It is read from the Windows
        /// theme at construction and can be replaced through IsTaskbarLight.
        /// </summary>
        private bool isTaskbarLight;

        public event PropertyChangedEventHandler PropertyChanged;

        public StatusViewModel()
        {
            // Registers this instance with the singleton before anything else so that
            // SessionManager code can reach the view model.
            sessionManager.statusViewModel = this;

            startSessionViewModel = new StartSessionViewModel();
            // The start-session view model uses the same auth controller as the session manager
            // rather than creating its own.
            startSessionViewModel.authController = sessionManager.authController;

            try
            {
                // Each setting read is wrapped so that a failing settings store is reported to
                // Sentry and a fixed default is used instead. For run on startup, the default is
                // on.
                runOnStartup = Properties.Settings.Default.RunOnStartup;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                runOnStartup = true;
            }
            Log.Debug("Run on Startup Setting: " + runOnStartup);
            // Applies the loaded value to the OS startup entry right away, so the registration
            // matches the setting on every launch.
            CheckRunOnStartup();

            // Sync controls are shown only to a logged-in user. Hidden keeps their layout space.
            syncFreedomVisible = sessionManager.LoggedIn ? Visibility.Visible : Visibility.Hidden;
            trialSessionsVisible = sessionManager.AccountType == "trial";
            upgradeAccountVisible = sessionManager.AccountType == "trial";
            sessionWasActive = sessionManager.SessionActive;

            try
            {
                // Strong mode counts as on only for premium accounts, even if the saved setting is
                // true.
                strongModeEnabled = Properties.Settings.Default.StrongModeEnabled && sessionManager.AccountType == "premium";
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                strongModeEnabled = false;
            }
            strongModeItemsEnabled = true;
            runOnStartupModificationEnabled = true;

            try
            {
                sessionNotificationsEnabled = Properties.Settings.Default.SessionNotificationsEnabled;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                sessionNotificationsEnabled = true;
            }
            try
            {
                // This goes through the property setter, so the loaded value is saved back to the
                // settings store. The self-subscription that recomputes
                // TaskManagerBlockingItemEnabled is not added yet at this point, which is why the
                // next line sets the item state explicitly.
                TaskManagerBlockingEnabled = Properties.Settings.Default.TaskManagerBlockingEnabled;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                TaskManagerBlockingEnabled = false;
            }
            TaskManagerBlockingItemEnabled = true;

            try
            {
                // Because the setter only shows the first-time message when the saved setting is
                // off, loading the saved value never shows it. The setter also calls
                // sessionManager.UpdateBlock, so the block is refreshed during construction.
                NonProxyModeEnabled = Properties.Settings.Default.NonProxyMode;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
            try
            {
                SystemSettingsBlockingEnabled = Properties.Settings.Default.SystemSettingsBlockingEnabled;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                SystemSettingsBlockingEnabled = false;
            }
            // Set directly for the same reason as TaskManagerBlockingItemEnabled above. The change
            // handler that keeps it in sync is added at the end of the constructor.
            SystemSettingsBlockingItemEnabled = true;
            try
            {
                // The setter also calls sessionManager.UpdateBlock and adds a Sentry breadcrumb.
                // The fallback writes only the field, so a failed read does not save anything.
                WhitelistingEnabled = Properties.Settings.Default.WhitelistingEnabled;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                whitelistingEnabled = false;
            }
            try
            {
                SessionStartSoundEnabled = Properties.Settings.Default.SessionStartSoundEnabled;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
            try
            {
                SessionEndSoundEnabled = Properties.Settings.Default.SessionEndSoundEnabled;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
            isTaskbarLight = WindowsColorThemeUtility.GetIsTaskbarLight();
            // Unlike the reads above, these two are not wrapped, so an exception from the settings
            // store here propagates out of the constructor.
            LegacyInputBlockingEnabled = Properties.Settings.Default.LegacyInputBlocking;
            BlockFullscreenBrowsersEnabled = Properties.Settings.Default.BlockFullscreenBrowsers;
            // Reconciles the saved beta choice with the channel actually installed, and writes the
            // field without starting a channel switch.
            betaChannelEnabled = ReadBetaChannelSelection();
            // At startup, strong-mode items are locked whenever the saved setting is on, whatever
            // the account type or session state. This also runs UpdateRunOnStartupItemModification
            // through the setter.
            StrongModeItemsEnabled = !Properties.Settings.Default.StrongModeEnabled;

            enableQuitByDefaultTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // After three minutes the tick recomputes the lock from strongModeEnabled and the
            // current session state, replacing the startup value set just above.
            enableQuitByDefaultTimer.Interval = TimeSpan.FromMinutes(3);
            enableQuitByDefaultTimer.Tick += EnableQuitByDefaultTimer_Tick;
            enableQuitByDefaultTimer.Start();

            // Update notifications when things change in the SessionManager
            sessionManager.PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                Log.Debug("SessionManager Notification: " + e.PropertyName);
                // Translates SessionManager property names into the names of the dependent
                // properties here, so bindings refresh. Names not listed are ignored.
                switch (e.PropertyName)
                {
                    case "SessionActive":
                        OnPropertyChanged("SessionActive");
                        OnPropertyChanged("SessionActiveText");
                        OnPropertyChanged("SessionActiveColor");
                        OnPropertyChanged("StatusIconPath");
                        OnPropertyChanged("FreedomStatus");
                        // While a session runs with an option on, that option's menu item is
                        // locked. For example, blocking on and session active gives false, while
                        // blocking off or no session gives true.
                        UpdateStrongModeItems();
                        TaskManagerBlockingItemEnabled = !taskManagerBlockingEnabled || !SessionActive;
                        SystemSettingsBlockingItemEnabled = !systemSettingsBlockingEnabled || !SessionActive;

                        // The tray notification must be shown on the UI thread. Invoke blocks this
                        // handler until it has been shown, or skipped when notifications are off.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (SessionNotificationsEnabled)
                            {
                                try
                                {
                                    if (notifyIcon == null)
                                    {
                                        // Looked up once and kept. If the lookup fails, the
                                        // resulting exception is sent to Sentry and no
                                        // notification appears.
                                        notifyIcon = (TaskbarIcon)Application.Current.TryFindResource("FreedomNotifyIcon");
                                    }
                                    // Makes sure the tray icon exists before the balloon is shown.
                                    // The message is the current SessionActiveText, so it reads
                                    // started or complete according to the new state.
                                    notifyIcon.ForceCreate();
                                    notifyIcon.ShowNotification("Freedom", SessionActiveText);
                                }
                                catch (Exception ex) { SentrySdk.CaptureException(ex); }
                            }
                        });

                        sessionWasActive = sessionManager.SessionActive;
                        break;
                    case "SessionTimeLeft":
                        OnPropertyChanged("SessionTimeLeft");
                        OnPropertyChanged("FreedomStatus");
                        break;
                    case "BlockedSites":
                        OnPropertyChanged("NumberOfSitesBlocked");
                        break;
                    case "LoggedIn":
                        OnPropertyChanged("LoggedInText");
                        OnPropertyChanged("SessionActiveText");
                        OnPropertyChanged("SessionTimeLeft");
                        OnPropertyChanged("FreedomStatus");
                        // Start session is enabled exactly when the user is logged in.
                        UpdateStartSessionMenuState();
                        SyncFreedomVisible = sessionManager.LoggedIn ? Visibility.Visible : Visibility.Hidden;
                        OnPropertyChanged("BetaUpdatesVisible");
                        // Hooks the network, power and Windows session events on login and unhooks
                        // them on logout. This is called only from this LoggedIn notification.
                        SetupSyncFreedomEvents();
                        break;
                    case "BetaUpdatesAvailable":
                        OnPropertyChanged("BetaUpdatesVisible");
                        break;
                    case "Username":
                        OnPropertyChanged("Username");
                        break;
                    case "DeviceName":
                        OnPropertyChanged("DeviceName");
                        break;
                    case "TrialSessionsLeft":
                    case "AccountType":
                        // A change to either the trial count or the account type recomputes both
                        // visibility flags, which are true only for the account type "trial".
                        TrialSessionsVisible = sessionManager.AccountType == "trial";
                        UpgradeAccountVisible = sessionManager.AccountType == "trial";
                        UpdateStartSessionMenuState();
                        break;
                    case "SyncFreedom":
                        // A SyncFreedom notification from the session manager runs the same sync
                        // as the menu item, including the repeat one minute later.
                        SyncFreedomCommand.Execute(null);
                        break;
                    case "HasPolledOnce":
                        // Recomputes the strong-mode lock once the session manager reports its
                        // first poll.
                        UpdateStrongModeItems();
                        break;
                }
            };

            // Update notifications when things change in the StartSessionViewModel
            startSessionViewModel.PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                Log.Debug("StartSessionViewModel Notification: " + e.PropertyName);
                // Only StartSessionEnabled is forwarded from the start-session view model. Its
                // other changes are logged and ignored.
                switch (e.PropertyName)
                {
                    case "StartSessionEnabled":
                        OnPropertyChanged("StartSessionEnabled");
                        break;
                }
            };

            // Update notifications when things change in this view model
            PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                // Listens to this class's own notifications so that toggling a blocking option
                // immediately recomputes whether its menu item stays editable.
                Log.Debug("StatusViewModel Notification: " + e.PropertyName);
                switch (e.PropertyName)
                {
                    case "TaskManagerBlockingEnabled":
                        TaskManagerBlockingItemEnabled = !taskManagerBlockingEnabled || !SessionActive;
                        break;
                    case "SystemSettingsBlockingEnabled":
                        SystemSettingsBlockingItemEnabled = !systemSettingsBlockingEnabled || !SessionActive;
                        break;
                }
            };
        }

        /// <summary>
        /// Locks strong-mode items only while strong mode is on and a session is active. Through
        /// the StrongModeItemsEnabled setter this also updates RunOnStartupModificationEnabled.
        /// </summary>
        private void UpdateStrongModeItems()
        {
            StrongModeItemsEnabled = (!strongModeEnabled || !SessionActive);
        }

        /// <summary>
        /// Runs once: the sender is the enableQuitByDefaultTimer, and it is stopped after the first
        /// tick.
        /// </summary>
        private void EnableQuitByDefaultTimer_Tick(object sender, EventArgs e)
        {
            UpdateStrongModeItems();
            (sender as DispatcherTimer).Stop();
        }

        /// <summary>
        /// These are static system events, so a subscription keeps this instance referenced until
        /// it is removed in the logged-out branch.
        /// </summary>
        private void SetupSyncFreedomEvents()
        {
            if (sessionManager.LoggedIn)
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
                Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            }
            else
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
                Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            }
        }

        /// <summary>
        /// Any change to available, such as reconnecting after going offline, triggers a full sync
        /// through the command, including its follow-up one minute later.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                Log.Information("Network is available, syncing Freedom");
                if (SyncFreedomCommand.CanExecute(null))
                {
                    SyncFreedomCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Only resume triggers a sync. Suspend and status changes are ignored.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                Log.Information("Computer woke up, syncing Freedom");
                if (SyncFreedomCommand.CanExecute(null))
                {
                    SyncFreedomCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// A sync runs on logon and unlock. Lock, logoff and remote connection reasons fall through
        /// the switch and do nothing.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLogon:
                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                    Log.Information("User logged into Windows session, syncing Freedom");
                    if (SyncFreedomCommand.CanExecute(null))
                    {
                        SyncFreedomCommand.Execute(null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Text is shown only during a session, for example "Current session: 2 minutes left".
        /// Otherwise it returns an empty string.
        /// </summary>
        public string FreedomStatus
        {
            get { return SessionActive ? "Current session: " + SessionTimeLeft + " left" : string.Empty; }
        }

        /// <summary>
        /// Each setter below raises its change notification even when the value is unchanged.
        /// </summary>
        public Visibility SyncFreedomVisible
        {
            get { return syncFreedomVisible; }
            set
            {
                syncFreedomVisible = value;
                NotifyPropertyChanged("SyncFreedomVisible");
            }
        }

        /// <summary>
        /// Derived in the constructor and in the AccountType notification from whether the account
        /// type is "trial".
        /// </summary>
        public bool TrialSessionsVisible
        {
            get { return trialSessionsVisible; }
            set
            {
                trialSessionsVisible = value;
                NotifyPropertyChanged("TrialSessionsVisible");
            }
        }

        public bool UpgradeAccountVisible
        {
            get { return upgradeAccountVisible; }
            set
            {
                upgradeAccountVisible = value;
                NotifyPropertyChanged("UpgradeAccountVisible");
            }
        }

        // http://stackoverflow.com/a/2086030
        // http://download.microsoft.com/download/3/B/D/3BD7A41E-2499-45F8-8417-DE49EF4A5F07/%5bMSDN%20Blogs%5d%20Patterns%20&%20Practices%20-%20Using%20C%23%20Events%20and%20Implementing%20WPF%20Model-View%20Event%20Patterns%2001-27-11.pdf
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Used to raise notifications for computed properties that have no setter, such as
        /// SessionActiveText or StatusIconPath.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Menu label for the login item. Its command either signs out or opens the login window,
        /// to match this label.
        /// </summary>
        public string LoggedInText
        {
            get { return sessionManager.LoggedIn ? "Log Out" : "Log In"; }
        }

        public string Username
        {
            get { return sessionManager.Username; }
        }

        /// <summary>
        /// Always prefixed, so it shows "This device: " with nothing after it when the device name
        /// is empty.
        /// </summary>
        public string DeviceName
        {
            get { return "This device: " + sessionManager.DeviceName; }
        }

        public bool SessionActive
        {
            get { return sessionManager.SessionActive; }
        }

        /// <summary>
        /// A logged-out user sees "Not Logged In" whatever the session state. This text is also the
        /// body of the tray notification.
        /// </summary>
        public string SessionActiveText
        {
            get
            {
                if (!sessionManager.LoggedIn)
                {
                    return "Not Logged In";
                }
                else if (!SessionActive)
                {
                    return "Your Freedom session is complete.";
                }
                else
                {
                    return "Your Freedom session has started.";
                }
            }
        }

        public string SessionActiveColor
        {
            // The first value is used while a session is active and the second otherwise.
            get { return (SessionActive) ? "#009900" : "#ff0000"; } // green or red
        }

        public string SessionTimeLeft
        {
            get
            {
                // Logged out returns an empty string, so FreedomStatus and the bindings show
                // nothing.
                if (!sessionManager.LoggedIn)
                {
                    return "";
                }
                // Seconds left become text. From 60 seconds the value is rounded up to whole
                // minutes and the seconds are dropped. For example, 90 s shows "2 minutes", 3599 s
                // shows "1 hour", 3725 s (62.08 min, rounded up to 63) shows "1 hour 3 minutes"
                // and 25 hours show "25 hours". Under a minute only seconds appear, so 45 s shows
                // "45 seconds".
                TimeSpan ts = new TimeSpan(0, 0, Convert.ToInt32(sessionManager.SessionTimeLeft));
                // The hour part appears only if at least one whole hour remains, and the minute
                // part only if it is non-zero. The seconds part appears only below one minute. The
                // plural s is added only for values above one, so 1 s shows "1 second" and 0 s
                // shows "0 second".
                StringBuilder output = new StringBuilder();
                var isMinutes = ts.TotalMinutes >= 1;
                if (isMinutes)
                {
                    ts = new TimeSpan(0, (int)Math.Ceiling(ts.TotalMinutes), 0);
                }
                var hours = (int)ts.TotalHours;
                var minutes = ts.Minutes;
                var seconds = ts.Seconds;
                if (hours > 0)
                {
                    output.Append(String.Format("{0} hour{1}", hours, (hours > 1) ? "s" : ""));
                }
                if (minutes != 0)
                {
                    output.Append(String.Format("{0}{1} minute{2}", (hours > 0) ? " " : "", minutes, (minutes > 1) ? "s" : ""));
                }
                if (!isMinutes)
                {
                    output.Append(String.Format("{0} second{1}", seconds, (seconds > 1) ? "s" : ""));
                }
                return output.ToString();
            }
        }

        /// <summary>
        /// Counts whatever BlockedSites holds. Refreshed when SessionManager reports BlockedSites.
        /// </summary>
        public int NumberOfSitesBlocked
        {
            get
            {
                return sessionManager.BlockedSites.Count;
            }
        }

        /// <summary>
        /// Setting this saves the choice, applies it to the OS startup entry, and then recomputes
        /// whether the toggle itself stays editable.
        /// </summary>
        public bool RunOnStartup
        {
            get
            {
                return runOnStartup;
            }
            set
            {
                runOnStartup = value;
                Properties.Settings.Default.RunOnStartup = runOnStartup;
                SettingsHelper.SaveSettings();
                CheckRunOnStartup();
                UpdateRunOnStartupItemModification();
                NotifyPropertyChanged("RunOnStartup");
            }
        }

        public bool SessionNotificationsEnabled
        {
            get
            {
                return sessionNotificationsEnabled;
            }
            set
            {
                sessionNotificationsEnabled = value;
                Properties.Settings.Default.SessionNotificationsEnabled = sessionNotificationsEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("SessionNotificationsEnabled");
            }
        }

        /// <summary>
        /// Strong mode off, or no active session, unlocks the dependent items straight away through
        /// UpdateStrongModeItems.
        /// </summary>
        public bool StrongModeEnabled
        {
            get { return strongModeEnabled; }
            set
            {
                strongModeEnabled = value;
                Properties.Settings.Default.StrongModeEnabled = strongModeEnabled;
                SettingsHelper.SaveSettings();
                UpdateStrongModeItems();
                NotifyPropertyChanged("StrongModeEnabled");
            }
        }

        /// <summary>
        /// Changing this also recomputes RunOnStartupModificationEnabled, because the
        /// run-on-startup toggle is one of the items strong mode locks.
        /// </summary>
        public bool StrongModeItemsEnabled
        {
            get { return strongModeItemsEnabled; }
            set
            {
                strongModeItemsEnabled = value;
                UpdateRunOnStartupItemModification();
                NotifyPropertyChanged("StrongModeItemsEnabled");
            }
        }

        public bool TaskManagerBlockingEnabled
        {
            get { return taskManagerBlockingEnabled; }
            set
            {
                taskManagerBlockingEnabled = value;
                Properties.Settings.Default.TaskManagerBlockingEnabled = taskManagerBlockingEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("TaskManagerBlockingEnabled");
            }
        }

        /// <summary>
        /// The first-time browser list appears only when switching from off to on, judged by the
        /// saved setting before it is overwritten below. The block is then rebuilt for the new
        /// mode.
        /// </summary>
        public bool NonProxyModeEnabled
        {
            get { return nonProxyModeEnabled; }
            set
            {
                if (value && !Properties.Settings.Default.NonProxyMode)
                {
                    ShowFirstTimeNonProxyMessage();
                }
                nonProxyModeEnabled = value;
                Properties.Settings.Default.NonProxyMode = value;
                SettingsHelper.SaveSettings();
                sessionManager.UpdateBlock();
                NotifyPropertyChanged("NonProxyModeEnabled");
            }
        }

        public bool SessionStartSoundEnabled
        {
            get { return sessionStartSoundEnabled; }
            set
            {
                sessionStartSoundEnabled = value;
                Properties.Settings.Default.SessionStartSoundEnabled = sessionStartSoundEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("SessionStartSoundEnabled");
            }
        }

        public bool SessionEndSoundEnabled
        {
            get { return sessionEndSoundEnabled; }
            set
            {
                sessionEndSoundEnabled = value;
                Properties.Settings.Default.SessionEndSoundEnabled = sessionEndSoundEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("SessionEndSoundEnabled");
            }
        }

        public bool SystemSettingsBlockingEnabled
        {
            get { return systemSettingsBlockingEnabled; }
            set
            {
                systemSettingsBlockingEnabled = value;
                Properties.Settings.Default.SystemSettingsBlockingEnabled = systemSettingsBlockingEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("SystemSettingsBlockingEnabled");
            }
        }

        /// <summary>
        /// Bound to whether the task manager blocking toggle is editable. It is recomputed from the
        /// SessionActive and TaskManagerBlockingEnabled notifications.
        /// </summary>
        public bool TaskManagerBlockingItemEnabled
        {
            get { return taskManagerBlockingItemEnabled; }
            set
            {
                taskManagerBlockingItemEnabled = value;
                NotifyPropertyChanged("TaskManagerBlockingItemEnabled");
            }
        }

        public bool SystemSettingsBlockingItemEnabled
        {
            get { return systemSettingsBlockingItemEnabled; }
            set
            {
                systemSettingsBlockingItemEnabled = value;
                NotifyPropertyChanged("SystemSettingsBlockingItemEnabled");
            }
        }

        /// <summary>
        /// False only when strong-mode items are locked and run on startup is on. While run on
        /// startup is off, it can always be turned on.
        /// </summary>
        public bool RunOnStartupModificationEnabled
        {
            get { return runOnStartupModificationEnabled; }
            set
            {
                runOnStartupModificationEnabled = value;
                NotifyPropertyChanged("RunOnStartupModificationEnabled");
            }
        }

        /// <summary>
        /// The block is rebuilt as soon as whitelisting changes, so it takes effect without waiting
        /// for a sync.
        /// </summary>
        public bool WhitelistingEnabled
        {
            get
            {
                return whitelistingEnabled;
            }
            set
            {
                whitelistingEnabled = value;
                Properties.Settings.Default.WhitelistingEnabled = whitelistingEnabled;
                SettingsHelper.SaveSettings();
                sessionManager.UpdateBlock();
                SentrySdk.AddBreadcrumb("Website Whitelisting " + (whitelistingEnabled ? "Enabled" : "Disabled"));
                NotifyPropertyChanged("WhitelistingEnabled");
            }
        }

        public bool BlockFullscreenBrowsersEnabled
        {
            get
            {
                return blockFullscreenBrowsersEnabled;
            }
            set
            {
                blockFullscreenBrowsersEnabled = value;
                Properties.Settings.Default.BlockFullscreenBrowsers = blockFullscreenBrowsersEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("BlockFullscreenBrowsersEnabled");
            }
        }

        public bool LegacyInputBlockingEnabled
        {
            get
            {
                return legacyInputBlockingEnabled;
            }
            set
            {
                legacyInputBlockingEnabled = value;
                Properties.Settings.Default.LegacyInputBlocking = legacyInputBlockingEnabled;
                SettingsHelper.SaveSettings();
                NotifyPropertyChanged("LegacyInputBlockingEnabled");
            }
        }

        /// <summary>
        /// Shown only when logged in and the session manager reports beta updates available. It is
        /// refreshed on LoggedIn and BetaUpdatesAvailable.
        /// </summary>
        public Visibility BetaUpdatesVisible
        {
            get { return sessionManager.LoggedIn && sessionManager.BetaUpdatesAvailable ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// Repeating the current value does nothing. A real change is shown at once and then
        /// applied asynchronously, and it is restored if the switch is declined or not applied.
        /// </summary>
        public bool BetaChannelEnabled
        {
            get { return betaChannelEnabled; }
            set
            {
                if (value == betaChannelEnabled) { return; }
                betaChannelEnabled = value;
                NotifyPropertyChanged("BetaChannelEnabled");
                ApplyBetaChannelSelection(value);
            }
        }

        /// <summary>
        /// Prefers the channel reported by UpdateChannelManager. If none is reported, the saved
        /// setting is used. If they disagree, for example a saved true with the stable channel
        /// installed, it returns false and re-saves false to match.
        /// </summary>
        private static bool ReadBetaChannelSelection()
        {
            bool saved;
            try
            {
                saved = Properties.Settings.Default.BetaChannelEnabled;
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                saved = false;
            }

            UpdateChannel? installed = UpdateChannelManager.InstalledChannel();
            // A null result means no installed channel is known, so the saved value stands.
            if (installed == null) { return saved; }
            bool onBeta = installed == UpdateChannel.Beta;
            if (onBeta == saved) { return onBeta; }

            Log.Information($"Beta updates setting ({saved}) disagreed with updater.ini ({installed}); following the file");
            try
            {
                // A failed save is only logged here. The returned value still follows the
                // installed channel.
                Properties.Settings.Default.BetaChannelEnabled = onBeta;
                SettingsHelper.SaveSettings();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Could not realign the beta updates setting");
            }
            return onBeta;
        }

        /// <summary>
        /// Runs from the setter after the field already holds the new value. It is async void, so
        /// callers continue before the switch finishes, and every early exit restores the old value
        /// through RevertBetaChannelSelection.
        /// </summary>
        private async void ApplyBetaChannelSelection(bool enabled)
        {
            // A toggle made during an unfinished switch is undone without touching the channel.
            if (applyingBetaChannel)
            {
                RevertBetaChannelSelection(!enabled);
                return;
            }
            applyingBetaChannel = true;
            try
            {
                // Only enabling asks for confirmation. Declining puts the toggle back to off.
                if (enabled && !BetaUpdatesAlert.ConfirmEnable())
                {
                    RevertBetaChannelSelection(!enabled);
                    return;
                }

                UpdateChannel channel = enabled ? UpdateChannel.Beta : UpdateChannel.Stable;
                // The channel switch runs on a worker thread, so the UI stays responsive while
                // awaiting it. The await resumes on the UI thread, where the rest of this method
                // runs.
                UpdateChannelResult choice = await Task.Run(() => UpdateChannelManager.Apply(channel));
                // Any result other than Applied is logged, and the toggle is restored. Only Failed
                // also shows an error to the user.
                if (choice != UpdateChannelResult.Applied)
                {
                    LogHelper.LogAndTrackEvent($"Beta Updates {(enabled ? "Enable" : "Disable")} {choice}");
                    if (choice == UpdateChannelResult.Failed)
                    {
                        BetaUpdatesAlert.ShowFailure(enabled);
                    }
                    RevertBetaChannelSelection(!enabled);
                    return;
                }

                // The channel is already switched at this point, so a failed save only warns the
                // user and does not undo the switch.
                try
                {
                    Properties.Settings.Default.BetaChannelEnabled = enabled;
                    SettingsHelper.SaveSettings();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to persist the beta updates selection");
                    SentrySdk.CaptureException(e);
                    BetaUpdatesAlert.ShowNotPersisted(enabled);
                }

                LogHelper.LogAndTrackEvent($"Beta Updates {(enabled ? "Enabled" : "Disabled")}");
                // After enabling beta, an update check runs right away.
                if (enabled)
                {
                    UpdateChannelManager.CheckForUpdates();
                }
            }
            finally
            {
                // Cleared on every path, including early returns and exceptions, so later toggles
                // are applied again.
                applyingBetaChannel = false;
            }
        }

        /// <summary>
        /// Sets the field directly and raises the notification, bypassing the setter so no new
        /// channel switch starts. BeginInvoke queues this on the UI thread, so it runs after the
        /// current binding update completes.
        /// </summary>
        private void RevertBetaChannelSelection(bool previous)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                betaChannelEnabled = previous;
                OnPropertyChanged("BetaChannelEnabled");
            }));
        }

        /// <summary>
        /// Read from the start-session view model. Change notifications for it arrive through the
        /// forwarding handler in the constructor.
        /// </summary>
        public bool StartSessionEnabled
        {
            get { return startSessionViewModel.StartSessionEnabled; }
        }

        /// <summary>
        /// Builds a new ImageSource from a pack resource path on every read. Changing
        /// IsTaskbarLight raises the notification that makes bindings read it again.
        /// </summary>
        public ImageSource StatusIconPath
        {
            get
            {
                var imageName = isTaskbarLight ? "freedom_tray_icon.ico" : "freedom_outline.ico";
                return new ImageSourceConverter().ConvertFromString("pack://application:,,,/Images/" + imageName) as ImageSource;
            }
        }

        /// <summary>
        /// Lists the window titles of the browsers the UI Automation browser manager currently
        /// tracks, joined with commas. The message box is owned by a TopMost form so it appears
        /// above other windows, and the form is disposed once the box closes.
        /// </summary>
        static void ShowFirstTimeNonProxyMessage()
        {
            // Get list of browser titles
            // Forms messagebox on top of other windows
            // https://stackoverflow.com/a/3748404
            var formattedBrowsers = string.Join(", ", SessionManager.Instance.browserTabManager.BrowserManagerUIA.Browsers.Select(it => it.WindowTitle));
            var text = "Freedom's non-proxy mode will block content in the following browsers: " + formattedBrowsers + ". If you'd like us to support a different browser, please let us know at support@blocker-app.example.";
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form { TopMost = true })
            {
                System.Windows.Forms.MessageBox.Show(form, text, "Information");
            }
        }

        /// <summary>
        /// Start session is enabled only while the user is logged in.
        /// </summary>
        private void UpdateStartSessionMenuState()
        {
            startSessionViewModel.StartSessionEnabled = sessionManager.LoggedIn;
        }

        /// <summary>
        /// Pushes runOnStartup to a fresh StartupItemController, whose property setter applies it
        /// to the OS startup entry.
        /// </summary>
        void CheckRunOnStartup()
        {
            var si = new StartupItemController();
            si.FreedomStartupEnabled = runOnStartup;
        }

        /// <summary>
        /// Example: with items locked (false) and run on startup on, this gives false, so the
        /// toggle cannot be switched off. With run on startup off, it gives true.
        /// </summary>
        private void UpdateRunOnStartupItemModification()
        {
            RunOnStartupModificationEnabled = (strongModeItemsEnabled || !runOnStartup);
        }

        /// <summary>
        /// Each read returns a new command object. The commands below have no CanExecute condition
        /// passed in.
        /// </summary>
        public ICommand ShowAboutWindowCommand
        {
            get { return new DelegateCommand(ShowAboutWindow); }
        }

        /// <summary>
        /// Only one About window is kept: an existing one is brought forward instead of opening a
        /// second.
        /// </summary>
        private void ShowAboutWindow(object state)
        {
            if (Application.Current.Windows.OfType<AboutWindow>().Any())
            {
                Application.Current.Windows.OfType<AboutWindow>().First().Activate();
            }
            else
            {
                var aboutWindow = new AboutWindow();
                aboutWindow.Show();
            }
        }

        public ICommand ShowBlockedSitesWindowCommand
        {
            get { return new DelegateCommand(ShowBlockedSitesWindow); }
        }

        /// <summary>
        /// A new window opens on every call, filled with the current BlockedSites list and sharing
        /// this view model as its context.
        /// </summary>
        private void ShowBlockedSitesWindow(object state)
        {
            var blockedSitesWindow = new BlockedSitesWindow
            {
                DataContext = this
            };
            blockedSitesWindow.SetBlockedSitesList(sessionManager.BlockedSites);
            blockedSitesWindow.Show();
        }

        public ICommand ShowTroubleshootingInfoCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    // Single-instance check, as for the About window.
                    var troubleshootingInfoWindows = Application.Current.Windows.OfType<TroubleshootingInfoWindow>();

                    if (troubleshootingInfoWindows.Any())
                    {
                        troubleshootingInfoWindows.First().Activate();
                    }
                    else
                    {
                        var troubleshootingInfoWindow = new TroubleshootingInfoWindow
                        {
                            DataContext = this
                        };
                        troubleshootingInfoWindow.Show();
                    }
                });
            }
        }

        /// <summary>
        /// Shutdown runs only from the callback that SignOutAlert.ShowQuitAlert invokes.
        /// </summary>
        public ICommand QuitCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    SignOutAlert.ShowQuitAlert(() =>
                        {
                            Application.Current.Shutdown();
                        });
                });
            }
        }

        public ICommand ManageFreedomCommand
        {
            get
            {
                // Opens the web dashboard under RemoteConfig.FreedomURI and leaves a Sentry
                // breadcrumb for the click.
                return new DelegateCommand(state =>
                {
                    SentrySdk.AddBreadcrumb("Manage Freedom Clicked in App");
                    PageLoader.OpenURL(RemoteConfig.FreedomURI + "freedom");
                });
            }
        }

        public ICommand ManageBlockedAppsCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    // Single instance: the app selector receives this view model both as a
                    // constructor argument and as its DataContext.
                    if (!Application.Current.Windows.OfType<AppSelector>().Any())
                    {
                        var appSelectorWindow = new AppSelector(this)
                        {
                            DataContext = this
                        };
                        appSelectorWindow.Show();
                    }
                    else
                    {
                        Application.Current.Windows.OfType<AppSelector>().First().Activate();
                    }
                });
            }
        }

        public ICommand ManageWhitelistCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    // Single instance, like the app selector.
                    if (!Application.Current.Windows.OfType<WhitelistEditor>().Any())
                    {
                        var whitelistEditorWindow = new WhitelistEditor(this)
                        {
                            DataContext = this
                        };
                        whitelistEditorWindow.Show();
                    }
                    else
                    {
                        Application.Current.Windows.OfType<WhitelistEditor>().First().Activate();
                    }
                });
            }
        }

        public ICommand LaunchTourCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    SentrySdk.AddBreadcrumb("Launch Tour Clicked in App");
                    FirstRunScreen.Show();
                });
            }
        }

        public ICommand CheckForUpdatesCommand
        {
            get
            {
                // Runs the same update check that ApplyBetaChannelSelection starts after enabling
                // beta.
                return new DelegateCommand(CheckForUpdates);
            }
        }

        private void CheckForUpdates(object state)
        {
            UpdateChannelManager.CheckForUpdates();
        }

        public ICommand ShowLoginWindowCommand
        {
            get
            {
                return new DelegateCommand(ShowLoginWindow);
            }
        }

        /// <summary>
        /// The login menu item signs the user out after confirmation when logged in, and opens the
        /// login window otherwise, matching LoggedInText.
        /// </summary>
        private void ShowLoginWindow(object state)
        {
            if (sessionManager.LoggedIn)
            {
                SignOutAlert.ShowSignOutAlert(() =>
                {
                    sessionManager.SignOut();
                });
            }
            else
            {
                ((App)Application.Current).OpenLoginWindow();
            }
        }

        /// <summary>
        /// Example: "Upgrade Account" becomes the breadcrumb "Upgrade Account Clicked - Menu Bar",
        /// and the query carries utm_content=Upgrade%20Account%20Clicked with the executable's file
        /// version as utm_campaign.
        /// </summary>
        private void RedirectToUpgradePage(string menuItemName)
        {
            var clickedItemTitle = menuItemName + " Clicked";
            SentrySdk.AddBreadcrumb(clickedItemTitle + " - Menu Bar");

            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            string utm = "?utm_source=desktop&utm_medium=win&utm_content=" + Uri.EscapeUriString(clickedItemTitle) + "&utm_campaign=" + version;

            PageLoader.OpenURL(RemoteConfig.FreedomURI + "upgrade" + utm);
        }

        public ICommand SyncFreedomCommand
        {
            get
            {
                // Syncs now and again one minute later. The repeat is a Task.Delay continuation
                // that is not awaited, so the command returns at once.
                return new DelegateCommand(state =>
                {
                    SyncFreedom();

                    // in one minute, check again
                    // reasons: speed up initial blocking at session start; since sessionmanager's clock is updated right away, the sync call here takes super fast (compared to an attempt from the websocket stuff in sessionmanager)
                    Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith((_) =>
                    {
                        SyncFreedom();
                    });
                });
            }
        }

        /// <summary>
        /// The server calls run only when logged in. UpdateBlock runs in both cases, so the local
        /// block reflects the current settings even when logged out.
        /// </summary>
        private void SyncFreedom()
        {
            if (sessionManager.LoggedIn)
            {
                LogHelper.LogAndTrackEvent("Polling called from menu sync");
                // Polling is started first so the session state is refreshed before device,
                // blocklist and user info are requested.
                sessionManager.PollSessionStatus(null, null);

                LogHelper.LogAndTrackEvent("Blocklist called from menu sync");
                LogHelper.LogAndTrackEvent("Devices called from menu sync");
                this.startSessionViewModel.UpdateDeviceAndBlocklistInfo();

                sessionManager.UpdateUserInfo(null, null);

                // Also reconnect to live socket io.
                sessionManager.MessengerController.Reconnect();
            }
            // Update the block regardless of whether we're logged in.
            sessionManager.UpdateBlock();
            Log.Debug("INFO: Sync Freedom");
        }

        public ICommand UpgradeAccountCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    RedirectToUpgradePage("Upgrade Account");
                });
            }
        }

        /// <summary>
        /// Premium accounts get the plain dashboard. Other accounts get the dashboard with tracking
        /// parameters that include this device's ID.
        /// </summary>
        public ICommand ScheduleSessionCommand
        {
            get
            {
                return new DelegateCommand(state =>
                {
                    SentrySdk.AddBreadcrumb("Schedule Session Clicked in App");
                    if (sessionManager.AccountType == "premium")
                    {
                        PageLoader.OpenURL(RemoteConfig.FreedomURI + "dashboard");
                    }
                    else
                    {
                        PageLoader.OpenURL(RemoteConfig.FreedomURI + "dashboard" + "?utm_source=winapp&utm_campaign=schedule_session&device_id=" + sessionManager.DeviceID + "&event=freemium-schedule-session");
                    }
                });
            }
        }

        /// <summary>
        /// Premium with strong mode on shows the locked-mode popup and turns strong mode off.
        /// Premium with it off does nothing. Any other account turns strong mode off and opens the
        /// dashboard with tracking parameters.
        /// </summary>
        public ICommand OnLockedModeCommand
        {
            get
            {
                return new DelegateCommand(it =>
                {
                    if (sessionManager.AccountType == "premium")
                    {
                        if (StrongModeEnabled)
                        {
                            var lockedModePopup = new LockedModePopup(this);
                            lockedModePopup.Show();
                            StrongModeEnabled = false;
                        }
                    }
                    else
                    {
                        StrongModeEnabled = false;
                        PageLoader.OpenURL(RemoteConfig.FreedomURI + "dashboard" + "?utm_source=winapp&utm_campaign=locked_mode&device_id=" + sessionManager.DeviceID + "&event=freemium-locked-mode");
                    }
                });
            }
        }

        /// <summary>
        /// Setting this raises StatusIconPath so the tray icon image is rebuilt for the new theme.
        /// </summary>
        public bool IsTaskbarLight { get { return isTaskbarLight; } set { isTaskbarLight = value; OnPropertyChanged("StatusIconPath"); } }
    }
}
