/*
 * Keeps one shared instance of the sign-in and blocking-session state, polls the server through
 * ApiService on dispatcher timers, and turns each SessionStatus into a countdown and a
 * blocked-site list for ProxyManager and BrowserTabManager. Login or LoginWithOAuthToken loads
 * user info, starts polling, connects the messenger and starts the proxy program, while SignOut
 * stops the timers and tears this down again. UpdateSessionStatus stores an end point on the
 * GetTickCount64 clock, and tickTimer recomputes SessionTimeLeft from it, so a session ends by
 * itself when the count reaches zero. Setters raise PropertyChanged for bound views and persist
 * some values to the application settings.
 */
using Newtonsoft.Json;
using Sentry;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FenreNix.Models;
using System.Runtime.CompilerServices;
using System.Windows;
using FenreNix.Views;
using FenreNix.Utilities;
using FenreNix.Blocking;
using FenreNix.Controllers;
using FenreNix.Views.Trial;
using System.IO;

namespace FenreNix {
    public sealed class SessionManager : INotifyPropertyChanged {
        /// <summary>
        /// Built eagerly as the single instance that Instance returns; the private constructor
        /// keeps other code from making a second one.
        /// </summary>
        private static readonly SessionManager instance = new SessionManager();

        public const String FreedomHomepageURL = "https://blocker-home.example/";

        private const string FreedomStatusPath = "devices/enabled/";
        private const string FreedomInfoPath = "api/v1/device/info/";

        /// <summary>
        /// Each tick recomputes SessionTimeLeft from sessionEndTickCount, so the countdown
        /// refreshes twice a second.
        /// </summary>
        readonly TimeSpan statusUpdateInterval = TimeSpan.FromSeconds(.5); // (ui update)
        readonly TimeSpan enhancedPollingCheckInterval = TimeSpan.FromSeconds(10);
        readonly TimeSpan proxyEnabledCheckInterval = TimeSpan.FromMinutes(1);
        readonly TimeSpan proxyProgramCheckInterval = TimeSpan.FromSeconds(10);

        readonly TimeSpan maxLastAuthenticationTime = TimeSpan.FromDays(1);
        readonly TimeSpan maxLastAuthenticationTimeRemoteControlled = TimeSpan.FromHours(2);
        readonly TimeSpan maxLastActiveSessionTime = TimeSpan.FromDays(1);

        private bool sessionActive;

        /// <summary>
        /// Whole seconds left in the session; any value of zero or less is stored as 0 and ends the
        /// session.
        /// </summary>
        private Double sessionTimeLeft;
        /// <summary>
        /// GetTickCount64 value in milliseconds at which the session ends; a Duration of 90
        /// received at tick 1,000,000 gives 1,090,000.
        /// </summary>
        private long sessionEndTickCount;

        private bool loggedIn;
        private string username;
        private int deviceID;
        private string deviceName;
        private int userID;
        private string accountType;
        private int trialSessionsLeft;
        private bool blockApps;
        private List<String> blockedSites;

        private ProxyManager proxyManager;
        public AuthController authController;

        private SoundManager soundManager;
        private BlockingController blockingController;
        public BrowserTabManager browserTabManager;
        public StatusViewModel statusViewModel;
        private MessengerController messengerController;

        private DispatcherTimer tickTimer;

        private DispatcherTimer proxyEnabledCheckTimer;
        private DispatcherTimer proxyProgramCheckTimer;
        private SmartDispatcherTimer sessionStatusPollingTimer;
        private SmartDispatcherTimer userInfoPollingTimer;
        private DispatcherTimer userInfoUpdateTimer;


        private DateTime lastAuthenticatedTime;
        private DateTime lastActiveSessionTime;
        public DateTime lastSucessfulPollTime;

        /// <summary>
        /// Both intervals start from the Common defaults and are replaced by UpdatePollingIntervals
        /// whenever the server sends a poll interval.
        /// </summary>
        private TimeSpan sessionStatusPollingInterval;
        private TimeSpan userInfoPollingInterval;

        /// <summary>
        /// Null means the server has not sent a poll interval, so the Common defaults apply.
        /// </summary>
        private TimeSpan? remotePollingInterval;

        /// <summary>
        /// Set after the first status applied from the network (not from the cache), so
        /// "HasPolledOnce" is raised one time only.
        /// </summary>
        private bool hasPolledOnce;

        private bool betaUpdatesAvailable;

        /// <summary>
        /// Milliseconds since system start, which does not move when the wall clock is changed, so
        /// the countdown is unaffected by clock edits.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern long GetTickCount64();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The proxy filters only during an active session with neither whitelisting nor non-proxy
        /// mode on; while sessionActive is false the &amp;&amp; short-circuits and statusViewModel
        /// is not read.
        /// </summary>
        private bool IsProxyEnabled {
            get {
                return sessionActive && !statusViewModel.WhitelistingEnabled && !statusViewModel.NonProxyModeEnabled;
            }
        }

        /// <summary>
        /// An explicit static constructor keeps the type from being marked beforefieldinit, so the
        /// instance field is set when the class is first used.
        /// </summary>
        static SessionManager() {
        }

        /// <summary>
        /// Restores persisted state and builds collaborators and timers, but starts no timer;
        /// StartPolling and the SessionActive setter do that later.
        /// </summary>
        private SessionManager() {
            sessionTimeLeft = 0;
            sessionActive = false;
            blockedSites = new List<String>();
            loggedIn = false;
            hasPolledOnce = false;

            // Each settings read is guarded on its own, so one bad stored value falls back
            // (DateTime.MinValue here) and is reported to Sentry without blocking the others.
            try {
                lastAuthenticatedTime = Properties.Settings.Default.LastAuthenticatedTime ?? DateTime.MinValue;
            } catch (Exception e) {
                SentrySdk.CaptureException(e);
                lastAuthenticatedTime = DateTime.MinValue;    
            }
           
            try {
                lastActiveSessionTime = Properties.Settings.Default.LastActiveSessionTime ?? DateTime.MinValue;
            } catch (Exception e) {
                SentrySdk.CaptureException(e);
                lastActiveSessionTime = DateTime.MinValue;
            }
            Log.Debug($"LastActiveSessionTime: {lastActiveSessionTime} LastAuthenticationTime: {lastAuthenticatedTime}");

            ClearUsername();
            userID = 0;

            // A failing read leaves the account treated as a trial, which decides whether trial
            // windows and the delayed user-info refresh happen.
            try {
                accountType = Properties.Settings.Default.AccountType;
            } catch (Exception e) {
                SentrySdk.CaptureException(e);
                accountType = "trial";
            }

            proxyManager = new ProxyManager();
            authController = new AuthController();
            messengerController = new MessengerController();

            browserTabManager = new BrowserTabManager(this);
            soundManager = new SoundManager(this);

            BlockingNotification blockingNotification = new BlockingNotification();

            // The factory receives this instance and the notification object, so the chosen
            // controller can work with this session state.
            blockingController = BlockingControllerFactory.GetBlockingController(this, blockingNotification);



            // Started only by the SessionActive setter when a session begins and stopped when it
            // ends or polling stops.
            tickTimer = new DispatcherTimer(DispatcherPriority.Normal);
            tickTimer.Tick += OnTimerTick;
            tickTimer.Interval = statusUpdateInterval;

            sessionStatusPollingInterval = Common.NormalStatusPollingInterval;
            userInfoPollingInterval = Common.NormalUserInfoPollingInterval;

            proxyEnabledCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
            proxyEnabledCheckTimer.Tick += (sender, e) => { SetProxyEnabled(sender, e); };
            proxyEnabledCheckTimer.Interval = proxyEnabledCheckInterval;

            proxyProgramCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
            proxyProgramCheckTimer.Tick += (sender, e) => { CheckProxyPrograms(sender, e); };
            proxyProgramCheckTimer.Interval = proxyProgramCheckInterval;

            sessionStatusPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
            // Calls the parameterless-style overload, which polls with a null messageInfo.
            sessionStatusPollingTimer.Tick += (sender, e) => {
                LogHelper.LogAndTrackEvent("Polling called from timer");
                PollSessionStatus();
            };
            sessionStatusPollingTimer.Interval = sessionStatusPollingInterval;

            userInfoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
            userInfoPollingTimer.TickTask = async () => { await UpdateUserInfo(); };
            userInfoPollingTimer.Interval = userInfoPollingInterval;

            // One-shot delay: the handler stops the timer before fetching, so each Start yields
            // exactly one refresh two seconds later.
            userInfoUpdateTimer = new DispatcherTimer(DispatcherPriority.Normal);
            userInfoUpdateTimer.Interval = TimeSpan.FromSeconds(2);
            userInfoUpdateTimer.Tick += async (sender, args) => {
                userInfoUpdateTimer.Stop();
                await UpdateUserInfo();
            };

            // Re-raises the controller's LoginStatus change under this object's own LoginStatus
            // property, so views bound here update.
            authController.PropertyChanged += (s, e) => {
                Log.Debug("AuthController Notification: " + e.PropertyName);
                if (e.PropertyName == "LoginStatus") {
                    OnPropertyChanged("LoginStatus");
                }
            };
        }

        public static SessionManager Instance {
            get {
                return instance;
            }
        }

        /// <summary>
        /// The setter hands the same list object to proxyManager and raises a change but does not
        /// call UpdateBlock; callers do that themselves.
        /// </summary>
        public List<String> BlockedSites {
            get {
                return blockedSites;
            }
            set {
                blockedSites = value;
                proxyManager.BlockedSites = blockedSites;
                NotifyPropertyChanged("BlockedSites");
            }
        }

        public bool LoggedIn {
            get {
                return loggedIn;
            }

            // Any change resets BetaUpdatesAvailable to false until UpdateBetaUpdatesAvailable
            // reads the flag again.
            set {
                if (value != loggedIn) {
                    loggedIn = value;
                    NotifyPropertyChanged("LoggedIn");

                    BetaUpdatesAvailable = false;

                    // Signing out puts back the placeholder name; signing in labels Sentry events
                    // with the current UserID and Username, which may still be the earlier values
                    // until UpdateUserInfo calls SetupSentryUser again.
                    if (!loggedIn) {
                        ClearUsername();
                    } else {
                        SetupSentryUser();
                    }
                }
            }
        }

        public string Username {
            get {
                return username;
            }
            set {
                if (value != username) {
                    username = value;
                    NotifyPropertyChanged("Username");
                }
            }
        }
        public bool BetaUpdatesAvailable {
            get => betaUpdatesAvailable;
            private set {
                if (value != betaUpdatesAvailable) {
                    betaUpdatesAvailable = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// The new id is written to the settings object as a string; it reaches disk only when
        /// SettingsHelper.SaveSettings runs.
        /// </summary>
        public int DeviceID {
            get => deviceID;
            set {
                if (value != deviceID) {
                    deviceID = value;
                    Properties.Settings.Default.DeviceID = deviceID.ToString();

                    NotifyPropertyChanged();
                }
            }
        }

        public string DeviceName {
            get {
                return deviceName;
            }
            set {
                if (value != deviceName) {
                    deviceName = value;
                    NotifyPropertyChanged("DeviceName");
                }
            }
        }

        public int UserID {
            get {
                return userID;
            }
            set {
                if (value != userID) {
                    userID = value;
                    NotifyPropertyChanged("UserID");
                }
            }
        }

        public string AccountType {
            get {
                return accountType;
            }
            set {
                if (value != accountType) {
                    accountType = value;
                    // Stored for the next start, where the constructor reads it back; saved to
                    // disk only with the next SaveSettings.
                    Properties.Settings.Default.AccountType = accountType;

                    NotifyPropertyChanged("AccountType");
                }
            }
        }

        /// <summary>
        /// Reacts only to real changes: the proxy switches first, using the new value through
        /// IsProxyEnabled, then timers and UpdateBlock follow.
        /// </summary>
        public bool SessionActive {
            get {
                return sessionActive;
            }
            set {
                if (value != sessionActive) {
                    sessionActive = value;
                    proxyManager.ProxyEnabled(IsProxyEnabled);

                    if (sessionActive == true) {
                        tickTimer.Start();

                        // The start time of each session is kept and persisted as the last active
                        // session time.
                        lastActiveSessionTime = DateTime.Now;
                        Properties.Settings.Default.LastActiveSessionTime = lastActiveSessionTime;

                        // Trial accounts get a user-info refresh two seconds after the session
                        // starts.
                        if (AccountType == "trial") {
                            userInfoUpdateTimer.Start();
                        }
                    } else {
                        tickTimer.Stop();
                        // Run on the thread pool and not awaited, so the setter returns at once;
                        // the method itself moves window work onto the dispatcher.
                        Task.Run(NotifyTrialUserOfNrOfSessionsRemaining);

                    }
                    // Runs with whatever list blockedSites holds at this point;
                    // UpdateSessionStatus calls UpdateBlock again after it sets the new list.
                    UpdateBlock();


                    Log.Debug("Session changed: " + sessionActive);
                    NotifyPropertyChanged("SessionActive");
                }
            }
        }

        /// <summary>
        /// The setter derives the session state: a value of zero or less ends the session and
        /// empties the list, and any positive value starts a session that was off.
        /// </summary>
        public Double SessionTimeLeft {

            get {
                return sessionTimeLeft;
            }

            set {
                if (value != sessionTimeLeft) {
                    sessionTimeLeft = value;

                    // Example: -3 while 0 is stored is seen as a change, is clamped to 0, turns
                    // SessionActive off if it was on, and replaces BlockedSites with an empty
                    // list.
                    if (sessionTimeLeft <= 0) {

                        sessionTimeLeft = 0;
                        SessionActive = false;
                        BlockedSites = new List<String>();

                    } else {
                        if (SessionActive == false && sessionTimeLeft > 0) {
                            SessionActive = true;
                        }
                    }

                    NotifyPropertyChanged("SessionTimeLeft");
                }
            }
        }

        public String LoginStatus {
            get { return authController.LoginStatus; }
            set { authController.LoginStatus = value; }
        }

        /// <summary>
        /// A changed interval is applied to both polling timers at once through
        /// UpdatePollingIntervals.
        /// </summary>
        public TimeSpan? RemotePollingInterval {
            get {
                return remotePollingInterval;
            }
            set {
                if (value != remotePollingInterval) {
                    remotePollingInterval = value;
                    NotifyPropertyChanged();
                    UpdatePollingIntervals();
                }
            }
        }

        public bool BlockApps {
            get { return blockApps; }
            set {
                if (value != blockApps) {
                    blockApps = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SocketIsConnected {
            get { return messengerController.SocketIsConnected(); }
        }

        public MessengerController MessengerController {
            get { return messengerController; }
        }

        public void ClearUsername() {
            Username = "Not Logged In";
        }

        /// <summary>
        /// Polls once immediately so state arrives without waiting one interval, then starts the
        /// periodic timers; tickTimer is left to the SessionActive setter.
        /// </summary>
        public void StartPolling() {
            LogHelper.LogAndTrackEvent("Polling called from login");
            PollSessionStatus();
            sessionStatusPollingTimer.Start();
            userInfoPollingTimer.Start();
            proxyEnabledCheckTimer.Start();
            proxyProgramCheckTimer.Start();
        }

        /// <summary>
        /// Also stops tickTimer and the browser tab manager, so no countdown or tab blocking runs
        /// after sign-out.
        /// </summary>
        public void StopPolling() {
            sessionStatusPollingTimer.Stop();
            userInfoPollingTimer.Stop();
            tickTimer.Stop();
            proxyEnabledCheckTimer.Stop();
            proxyProgramCheckTimer.Stop();
            browserTabManager.Stop();
        }

        public void UnloadProxy() {
            proxyManager.StopProxyProgram();
        }

        /// <summary>
        /// BrowserTabManager always receives the list, the stored whitelist, the block-all flag and
        /// the active flag; with an empty list the method returns before the proxy and
        /// browserTabManager.UpdateBlock are touched.
        /// </summary>
        public void UpdateBlock() {
            var logList = BlockedSites?.ToList() ?? new();
            Log.Debug($"UpdateBlock(): [{string.Join(",", logList)}]");
            
            this.browserTabManager.Blocklist = BlockedSites;
            this.browserTabManager.Whitelist = SiteWhitelist.Stored();
            // Whether the list holds an empty string entry decides
            // browserTabManager.blockAllWebsites.
            this.browserTabManager.blockAllWebsites = blockedSites.Contains("");

            this.browserTabManager.Active = sessionActive;

            if (this.blockedSites.Count == 0) {
                return;
            }

            proxyManager.ProxyEnabled(IsProxyEnabled);

            // When the proxy must not filter, it gets an empty list instead of the sites, so
            // nothing stays blocked through it.
            if (!IsProxyEnabled) {
                proxyManager.BlockedSites = new List<String>();
            } else {
                proxyManager.BlockedSites = blockedSites;
            }

            this.browserTabManager.UpdateBlock();
        }

        /// <summary>
        /// Changes no state; it only raises a "SyncFreedom" notification for listeners of
        /// PropertyChanged.
        /// </summary>
        public void SyncFreedom() {
            OnPropertyChanged("SyncFreedom");
        }

        /// <summary>
        /// Also reached from PollSessionStatus when the server answers unauthorized.
        /// </summary>
        public void SignOut() {
            SentrySdk.AddBreadcrumb("Signout Clicked in App");
            // Timers stop first so no poll or tick runs while the session is torn down.
            StopPolling();
            SessionCacheUtility.Purge();
            messengerController.Disconnect();

            UnloadProxy();

            // LoggedIn false restores the placeholder name, and SessionTimeLeft 0 ends any running
            // session and empties the blocked list before the stored credentials are cleared and
            // saved.
            LoggedIn = false;
            SessionTimeLeft = 0;

            Properties.Settings.Default.OAuthToken = string.Empty;
            Properties.Settings.Default.Username = string.Empty;
            Properties.Settings.Default.DevicesAvailable = null;
            Properties.Settings.Default.BlocklistsAvailable = null;
            SettingsHelper.SaveSettings();

            ((App)Application.Current).OpenLoginWindow();
        }

        /// <summary>
        /// Returns the resulting LoggedIn value; validation failure returns false without
        /// contacting the server and leaves a status message in LoginStatus.
        /// </summary>
        public async Task<bool> Login(String email, String password, bool register) {
            Log.Debug("Email: " + email);

            if (!ValidateEmail(email)) {
                LoginStatus = "Email is invalid";
                return false;
            }

            if (register) {
                LoginStatus = "Registering new user...";
                SentrySdk.AddBreadcrumb("Signup Clicked in App");
            } else {
                LoginStatus = "Logging in...";
            }

            // Assigned before user info is fetched, so the LoggedIn setter sets up Sentry with
            // earlier values first.
            LoggedIn = await authController.OAuthLogin(email, password, register);

            if (LoggedIn) {
                SentrySdk.AddBreadcrumb("App Logged In");
                // UpdateUserInfo sets Username from the server reply; the next line then puts back
                // the typed email.
                await UpdateUserInfo();
                Username = email;
                StartPolling();
                await messengerController.Connect();
                this.proxyManager.StartProxyProgram();

                // Only this path records a new last-authenticated time; the token path below
                // leaves it unchanged.
                AuthTokenUtility.SaveToken(this.authController.OAuthAccessToken);
                Properties.Settings.Default.Username = email;
                this.lastAuthenticatedTime = DateTime.Now;
                Properties.Settings.Default.LastAuthenticatedTime = this.lastAuthenticatedTime;
                Properties.Settings.Default.LoggedInAt = DateTime.Now;

                SettingsHelper.SaveSettings();
            }

            return LoggedIn;
        }

        /// <summary>
        /// Signs in with an existing token, so no email check or password exchange happens and
        /// LoggedIn is set directly to true.
        /// </summary>
        public async Task LoginWithOAuthToken(string oauthToken, string email)
        {
            SentrySdk.AddBreadcrumb("App Logged In");
            authController.OAuthAccessToken = oauthToken;
            await UpdateUserInfo();
            Username = email;
            LoggedIn = true;

            // The cached status is applied before the first poll, so blocking resumes at once; it
            // passes isOffline true, so "HasPolledOnce" waits for a real poll.
            InitializeSessionFromCache();

            StartPolling();
            await messengerController.Connect();
            this.proxyManager.StartProxyProgram();

            Properties.Settings.Default.LoggedInAt = DateTime.Now;
            SettingsHelper.SaveSettings();
        }

        private void InitializeSessionFromCache() {
            SessionStatus cachedSessionStatus = SessionCacheUtility.Get();
            if (cachedSessionStatus != null) {
                UpdateSessionStatus(cachedSessionStatus, true);
            }
        }


        private bool ValidateEmail(string email) {
            return System.Text.RegularExpressions.Regex.IsMatch(email, @".+@.+\..{2,}");
        }

        private void SetupSentryUser() {
            SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Id = UserID.ToString(), Email = Username });
        }

        /// <summary>
        /// A null reply returns early and keeps all earlier values, including
        /// lastSucessfulPollTime.
        /// </summary>
        public async Task UpdateUserInfo(object sender = null, EventArgs e = null) {
            DeviceInfo deviceInfo = await ApiService.GetDeviceInfo(authController.OAuthAccessToken);
            if (deviceInfo == null) {
                return;
            }

            lastSucessfulPollTime = DateTime.Now;

            // id and user_id count only when stored as a boxed long, which is then cast to int; a
            // missing key or any other type gives 0.
            DeviceID = deviceInfo.Device.TryGetValue("id", out var value) ? value is long deviceIdValue ? (int)deviceIdValue : 0 : 0;
            UserID = deviceInfo.Device.TryGetValue("user_id", out value) ? value is long userIdValue ? (int)userIdValue : 0 : 0;
            // A missing name gives an empty string instead of null.
            DeviceName = deviceInfo.Device.TryGetValue("name", out value) ? value.ToString() : string.Empty;
            AccountType = deviceInfo.AccountType;
            Username = deviceInfo.Email;
            Log.Debug("dev id: " + DeviceID.ToString());
            Log.Debug("Account Type: " + deviceInfo.AccountType);

            SetupSentryUser();

            proxyManager.SendProxyProgramBlocklist();
            // Started without awaiting, so the beta flag can arrive after this method has
            // returned.
            _ = UpdateBetaUpdatesAvailable();
        }

        private async Task UpdateBetaUpdatesAvailable()
        {
            // The token is captured before the request so the reply can be matched to the sign-in
            // that asked for it.
            string requestToken = authController.OAuthAccessToken;

            bool? response = await ApiService.GetFeatureFlag(Common.BetaUpdateFeatureFlag, requestToken);
            if (!response.HasValue)
            {
                // Don't change anything
                return;
            }

            // Check whether the request token is still valid.
            if (!LoggedIn || authController.OAuthAccessToken != requestToken)
            {
                Log.Information("Discarding a beta updates flag response from a sign-in that has since ended");
                return;
            }

            BetaUpdatesAvailable = response.Value;
        }

        /// <summary>
        /// Signature that fits the timer's event handler; it forwards a null messageInfo to the
        /// overload below.
        /// </summary>
        public void PollSessionStatus(object sender = null, EventArgs e = null) {
            PollSessionStatus((Dictionary<string, object>)null);
        }

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions; those raised while
        /// fetching are handled in the catch blocks, but UpdateSessionStatus runs outside the try.
        /// </summary>
        public async void PollSessionStatus(Dictionary<string, object>? messageInfo) {
            SessionStatus sessionStatus;
            try {

                if (messageInfo == null) {
                    messageInfo = new Dictionary<string, object>();
                }

                // May add "system_details" to messageInfo, so it must run before the request that
                // sends messageInfo.
                var systemDetailsHash = GetSystemDetailsHash(messageInfo);

                sessionStatus = await ApiService.GetSessionStatus(authController.OAuthAccessToken, messageInfo);

                // The hash is stored only after the request returns without throwing, so after a
                // failed request the details are sent again on the next poll.
                if (!string.IsNullOrWhiteSpace(systemDetailsHash) &&
                    Properties.Settings.Default.LastSystemDetailsHash != systemDetailsHash) {
                    Properties.Settings.Default.LastSystemDetailsHash = systemDetailsHash;
                    SettingsHelper.SaveSettings();
                }
                if (sessionStatus == null) {
                    return;
                }
                // Cached so LoginWithOAuthToken can restore the last known session before its
                // first poll.
                SessionCacheUtility.Save(sessionStatus);
            } catch (FreedomUnauthorizedException) {
                Log.Debug("Signing out");
                SignOut();
                return;
            } catch (NullReferenceException) {
                SentrySdk.AddBreadcrumb("PollSessionStatus: Null reference");
                return;
            } catch (Exception error) {
                SentrySdk.CaptureException(error);
                return;
            }

            UpdateSessionStatus(sessionStatus);
        }

        /// <summary>
        /// The hash leaves out the "Last Poll Success" entry, so that entry alone never counts as a
        /// change; the full list, that entry included, is what gets sent.
        /// </summary>
        private static string GetSystemDetailsHash(Dictionary<string, object> messageInfo) {
            var systemDetailsHash = string.Empty;
            try {
                var systemDetails = WindowsTroubleshootUtility.GetSystemDetails().ToList();

                if (systemDetails.Any()) {
                    systemDetailsHash = HashingUtility.HashSHA256(
                        SerializationUtility.ObjectToByteArray(systemDetails.Where(it => it.Label != "Last Poll Success")
                            .ToList()));
                    if (Properties.Settings.Default.LastSystemDetailsHash != systemDetailsHash) {
                        messageInfo.Add("system_details", systemDetails);
                    }
                }
            } catch (Exception ex) {
                Log.Error(ex, "Error when getting system details hash");
            }

            return systemDetailsHash;
        }


        /// <summary>
        /// isOffline marks a status restored from the cache, which does not count as the first
        /// poll.
        /// </summary>
        public void UpdateSessionStatus(SessionStatus sessionStatus, bool isOffline = false) {
            sessionEndTickCount = GetTickCount64() + ((long)sessionStatus.Duration * 1000);
            Log.Debug($"Setting STL: old: {SessionTimeLeft}, new: {sessionStatus.Duration}");
            // Order matters: this setter may start or end the session and run UpdateBlock. A
            // non-positive duration also empties the list, which is then replaced with
            // EnabledUris and the filter domains.
            SessionTimeLeft = sessionStatus.Duration;
            // A new list is built, so the filter domains added below do not change the EnabledUris
            // list of the status.
            var sites = new List<String>(sessionStatus.EnabledUris);

            foreach (var filter in sessionStatus.Filters ?? Enumerable.Empty<string>()) {
                // Each filter name maps to lib/Blocking/Filters/<name>.txt under the app folder,
                // read as one domain per line; a name with no such file adds nothing.
                var filterFile = Path.Combine(Path.Combine(AppContext.BaseDirectory, "lib", "Blocking", "Filters"), filter + ".txt");
                var domains = File.Exists(filterFile) ? File.ReadAllLines(filterFile) : null;
                if (domains != null) {
                    sites.AddRange(domains);
                }
            }
            // One new list, so the proxy receives the filter domains with the rest.
            BlockedSites = sites;
            // Only the first status from the network raises "HasPolledOnce"; cached statuses are
            // skipped.
            if (!hasPolledOnce && !isOffline) {
                NotifyPropertyChanged("HasPolledOnce");
                hasPolledOnce = true;
            }

            Log.Debug($"Time left: {sessionStatus.Duration}");
            Log.Debug($"# sites blocked: {sessionStatus.EnabledUris.Count}");

            BlockApps = sessionStatus.BlockApps;
            // PollIntervalV2 is in seconds; the interval is replaced only when it differs, e.g. 30
            // against a stored 30 seconds changes nothing.
            if (sessionStatus.PollIntervalV2.HasValue) {
                int pollInterval = sessionStatus.PollIntervalV2.Value;
                if (!RemotePollingInterval.HasValue || pollInterval != RemotePollingInterval.Value.TotalSeconds) {
                    RemotePollingInterval = TimeSpan.FromSeconds(pollInterval);
                    Log.Debug($"New Remote Polling Interval: {RemotePollingInterval.ToString()}");
                }
            }
            // Applies the new list; any UpdateBlock run inside the SessionTimeLeft setter above
            // still saw the previous list.
            UpdateBlock();

            
        }

        /// <summary>
        /// Integer division rounds the remaining milliseconds down: 90,500 left gives 90, and 999
        /// left gives 0, which ends the session through the setter.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e) {
            if (SessionActive == true) {
                Log.Debug($"SS Tick: {SessionTimeLeft} {((sessionEndTickCount - GetTickCount64()) / 1000)}");
                SessionTimeLeft = (sessionEndTickCount - GetTickCount64()) / 1000;
            }

        }

        /// <summary>
        /// The user-info interval is four times the status interval: a remote 15 seconds gives 60
        /// seconds; with no remote value both go back to the Common defaults.
        /// </summary>
        private void UpdatePollingIntervals() {
            if (remotePollingInterval.HasValue) {
                sessionStatusPollingInterval = remotePollingInterval.Value;
                userInfoPollingInterval = TimeSpan.FromSeconds(4 * remotePollingInterval.Value.TotalSeconds);
            } else {
                sessionStatusPollingInterval = Common.NormalStatusPollingInterval;
                userInfoPollingInterval = Common.NormalUserInfoPollingInterval;
            }
            sessionStatusPollingTimer.Interval = sessionStatusPollingInterval;
            Log.Debug($"Polling interval Changed - Status: {sessionStatusPollingInterval.ToString()}");

            userInfoPollingTimer.Interval = userInfoPollingInterval;
            Log.Debug($"Polling interval Changed - User Info: {userInfoPollingInterval.ToString()}");
        }

        /// <summary>
        /// Runs every minute and reapplies the proxy state, so it is brought back in line even when
        /// nothing else changed.
        /// </summary>
        private void SetProxyEnabled(object sender, EventArgs e) {
            proxyManager.ProxyEnabled(IsProxyEnabled);
        }

        /// <summary>
        /// Runs every ten seconds with the current token, then removes exceptions the proxy manager
        /// does not allow.
        /// </summary>
        private void CheckProxyPrograms(object sender, EventArgs e) {
            proxyManager.CheckProxyStatus(authController.OAuthAccessToken);
            proxyManager.RemoveDisallowedExceptions();
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call it with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Same event as NotifyPropertyChanged but needs the name spelled out, as for the
        /// "LoginStatus" and "SyncFreedom" signals.
        /// </summary>
        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private async Task NotifyTrialUserOfNrOfSessionsRemaining() {
            // This command is run on every session off to see if the user is on their 
            // third and seventh session. If they are then they get a notification about 
            // their period coming to an end soon.
            ProfileResponse response;
            try {
                // Get updated proile info, just in case the trial session screen needs to be shown

                response = await ApiService.Profile();
                if (response == null) {
                    return;
                }

                var sessionsRun = response.SessionsRun;
                // AccountType is read on this pool thread, before the switch to the dispatcher.
                var isTrial = AccountType == "trial";

                // Windows must be created on the UI thread, so the choice and display run through
                // Dispatcher.Invoke.
                Application.Current.Dispatcher.Invoke(() => {
                    Window window = null;
                    if (isTrial) {
                        // Trial accounts see a window after sessions 1, 3, 6 and 7; other accounts
                        // only after session 3. Apart from session 1, earlier trial windows are
                        // closed first so only the newest shows.
                        switch (sessionsRun) {
                            case 1: {
                                    window = new TrialWelcome();
                                    break;
                                }
                            case 3: {
                                    CloseTrialNotificationWindows();
                                    window = new ThirdSession();
                                    break;
                                }
                            case 6: {
                                    CloseTrialNotificationWindows();
                                    window = new TrialLastSession();
                                    break;
                                }
                            case 7: {
                                    CloseTrialNotificationWindows();
                                    window = new TrialCompleted();
                                    break;
                                }
                        }
                    } else if (sessionsRun == 3) {
                        CloseTrialNotificationWindows();
                        window = new ThirdSession();
                    }

                    // Any counts that match no case leave window null, so nothing is shown.
                    if (window != null) {
                        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        window.Topmost = true;
                        window.Show();
                    }
                });
            } catch (Exception error) {
                Log.Error(error, "Error when NotifyTrialUserOfNrOfSessionsRemaining");
            }
        }

        /// <summary>
        /// Reads Application.Current.Windows, so it must run on the UI thread; the caller above
        /// does this through the dispatcher. Only the first open window of each of the three types
        /// is closed, and TrialCompleted windows stay open.
        /// </summary>
        internal static void CloseTrialNotificationWindows() {
            var firstSessionPrompt = Application.Current.Windows.OfType<TrialWelcome>().FirstOrDefault();
            if (firstSessionPrompt != null) firstSessionPrompt.Close();

            var thirdSessionPrompt = Application.Current.Windows.OfType<ThirdSession>().FirstOrDefault();
            if (thirdSessionPrompt != null) thirdSessionPrompt.Close();

            var sixthSessionPrompt = Application.Current.Windows.OfType<TrialLastSession>().FirstOrDefault();
            if (sixthSessionPrompt != null) sixthSessionPrompt.Close();
        }
    }
}
