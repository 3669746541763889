/*
 * Runs the tray application's startup and shutdown. Main, a custom STA entry point, sets up
 * Serilog logging, TLS, the .NET version check and command-line handling, any of which may end the
 * process early, then migrates settings and hands over to SingleInstanceManager.Run. The App
 * constructor sets the working directory to the executable's folder, sends crashes to Sentry and
 * starts a delayed silent updater. OnStartup creates the tray icon, loads config and filters,
 * starts a daily reconnect timer and chooses between a stored-token login and the login window.
 * The system proxy is turned off both on process exit and in OnExit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenreNix.Views;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using WindowsInput;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Threading.Timer;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Shell;
using System.Windows.Media;
using System.Windows.Threading;
using FenreNix.Blocking.Filters;
using FenreNix.Utilities;
using Icon = System.Drawing.Icon;
using Image = System.Windows.Controls.Image;
using IWin32Window = System.Windows.Forms.IWin32Window;
using System.IO.Compression;
using Sentry;
using Sentry.Protocol;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Win32;

namespace FenreNix
{
    public partial class App : Application
    {
        /// <summary>
        /// Tray icon resolved from the FreedomNotifyIcon resource in OnStartup; it may stay null if
        /// that lookup fails, which is why OnExit disposes it with a null check.
        /// </summary>
        public TaskbarIcon notifyIcon;
        private SessionManager sessionManager;
        /// <summary>
        /// Static so the timer stays referenced for the life of the process; a
        /// System.Threading.Timer with no live reference can be garbage collected and stop firing.
        /// </summary>
        private static System.Threading.Timer reconnectTimer;

        /// <summary>
        /// The one open login dialog, or null when none is open; only OpenLoginWindow sets and
        /// clears it.
        /// </summary>
        private LoginWindow loginWindow;


        public App()
        {
            InitializeComponent();

            // Prepare the SessionManager object
            sessionManager = SessionManager.Instance;

            // Relative paths used later resolve against the executable's folder, not whatever
            // directory the process was launched from.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Directory.SetCurrentDirectory(dir);
            Log.Debug($"Application path: {dir}");

            // Runs when the process ends, separately from the WPF OnExit path, so the proxy is
            // turned off and settings are saved there too.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { UnloadProxy(); SettingsHelper.SaveSettings(); };  // ensure proxy is unloaded
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs args) =>
            {
                if (args.ExceptionObject is Exception ex) {
                    SentrySdk.CaptureException(ex);
                }
            };
            // The dispatcher handler leaves e.Handled unset, so WPF still treats the exception as
            // unhandled after it is reported.
            DispatcherUnhandledException += (object sender, DispatcherUnhandledExceptionEventArgs e) => {
                SentrySdk.CaptureException(e.Exception);
            };
            // TracesSampleRate 1.0 sends every trace. Unobserved task exceptions are left out here
            // and are logged instead by the handler registered in Main.
            SentrySdk.Init(o =>
            {
                o.Dsn = "https://public-key@sentry.example/0";
                o.TracesSampleRate = 1.0;
                o.IsGlobalModeEnabled = true;
                o.StackTraceMode = StackTraceMode.Enhanced;
                o.AutoSessionTracking = true;
                o.DisableUnobservedTaskExceptionCapture();
            });

            // The updater gets its own thread so the 10-second wait in StartSilent does not delay
            // the UI.
            Thread silentUpdateThread = new Thread(StartSilent);
            silentUpdateThread.Start();
        }

        [STAThread]
        static void Main(string[] args)
        {
            // These handlers are registered before Log.Logger is assigned, so anything raised
            // before that point goes to Serilog's default silent logger.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Log.Error(e.ExceptionObject as Exception, "Unhandled exception:");
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Log.Error(e.Exception, "Unobserved Task exception:");
            };

            string logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltaren", Common.LogFileName);
            // The console receives Debug and above. The file keeps Information and above, rolls
            // monthly, caps each file at 1073741824 bytes (1 GiB) and retains up to 31 files.
            var logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code)
                .WriteTo.File(
                    path: logFilePath,
                    restrictedToMinimumLevel: LogEventLevel.Information,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824,
                    rollingInterval: RollingInterval.Month,
                    retainedFileCountLimit: 31
                )
                .CreateLogger();
            Log.Logger = logger;

            Log.Information("Launched app");

            // The bitwise OR below adds TLS 1.2 while keeping whatever protocols were already
            // enabled; the before and after values are logged so they can be compared.
            Log.Debug($"Current security protocols: {ServicePointManager.SecurityProtocol}");
            
            // Force TLS 1.2 for HTTPS requests
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
            
            Log.Debug($"New security protocols: {ServicePointManager.SecurityProtocol}");

            // Without the required framework the user sees an error and the process exits with
            // code 0 before any UI starts.
            if (!DotNetChecker.RequireVersionInstalled())
            {
                ShowDotNetVersionError();
                Environment.Exit(0);
            }

            Log.Debug($"Args ({args.Length}): {string.Join(",", args)}");
            // --unload-proxy only turns the system proxy off and exits, without starting the app.
            if (args.Contains("--unload-proxy"))
            {
                UnloadProxy();
                Environment.Exit(0);
            }

            // When the arguments set an update channel, the process exits with the code that call
            // reports, and the log is flushed first so buffered entries are written.
            if (UpdateChannelManager.TryHandleSetChannelArgument(args, out var newChannelArgumentExitCode))
            {
                Log.CloseAndFlush();
                Environment.Exit(newChannelArgumentExitCode);
            }

            BrowserAuthenticationUtility.InitializeRegistry();
            
            // A single custom-scheme argument carries a browser sign-in result. Main blocks on
            // loading the config and then on the exchange, so both finish before startup
            // continues.
            if (args.Length == 1 && args[0].StartsWith("freedom://")) {
                var url = args[0];
                // The exchange is the first API call, and fixes the API address for this process.
                ConfigHelper.LoadConfig().Wait();
                BrowserAuthenticationUtility.Authenticate(url).Wait();
            }

            TaskServiceUtility.Initialize();
            // With --check-is-running, the process exits quietly unless TaskServiceUtility says
            // the app should be opened.
            if (args.Contains("--check-is-running") && !TaskServiceUtility.ShouldAppBeOpened())
            {
                Environment.Exit(0);
            }

            UserSettingsChecker.TestSettingsFile();

            // Add a tooltip fix
            System.Windows.Controls.ToolTip fixTip = new();
            fixTip.IsOpen = true;
            fixTip.IsOpen = false;

            // Upgrade copies settings saved by a previous version. The flag is cleared only after
            // it succeeds, so a failed migration leaves a breadcrumb and is tried again on the
            // next launch.
            if (FenreNix.Properties.Settings.Default.SettingsUpgradeRequired) {
                Log.Information("Migrating user settings");
                UserSettingsChecker.TestSettingsFile();
                try {
                    FenreNix.Properties.Settings.Default.Upgrade();
                    FenreNix.Properties.Settings.Default.SettingsUpgradeRequired = false;
                    SettingsHelper.SaveSettings();
                } catch (Exception) {
                    SentrySdk.AddBreadcrumb("User settings migration failed");
                }
            }
            // Records the start time and resets DebuggingUIA on every launch, then persists both.
            FenreNix.Properties.Settings.Default.AppStartedAt = DateTime.Now;
            FenreNix.Properties.Settings.Default.DebuggingUIA = false;
            SettingsHelper.SaveSettings();

            // This has to be after SettingsUpgrade
            BlockedAppsMigrationUtility.MigrateApps();

            // Check if there are any other instances.
            SingleInstanceManager.Run();
        }

        /// <summary>
        /// Shows a "Freedom is running" notification from the tray icon; any failure, such as a
        /// null icon, is reported to Sentry instead of being thrown.
        /// </summary>
        public void Activate()
        {
            try {
                notifyIcon.ShowNotification("Freedom", "Freedom is running", NotificationIcon.Info);
            } catch(Exception e) {
                SentrySdk.CaptureException(e);
            }
        }

        /// <summary>
        /// Config and filters are awaited before any login attempt, so the session starts with both
        /// loaded.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try {
                notifyIcon = (TaskbarIcon)FindResource("FreedomNotifyIcon");
                notifyIcon.ForceCreate();
            } catch (Exception error) {
                SentrySdk.CaptureException(error);
            }

            // The one StatusViewModel backs the tray icon's menu and tool tip, and registers
            // itself with SessionManager before any login.
            notifyIcon.DataContext = new StatusViewModel();

            await ConfigHelper.LoadConfig();
            await FiltersLoader.Load();

            // 24 × 60 × 60 × 1000 = 86,400,000 ms. It is used as both due time and period, so the
            // first reconnect comes a day after launch and then once a day.
            int reconnectTime = 60 * 60 * 24 * 1000; // 24 hours in milliseconds
            reconnectTimer = new Timer(async _ =>
                {
                    Log.Debug($"Debug reconnect timer called at {DateTime.Now}");
                    await sessionManager.MessengerController.Reconnect();
                }, null, reconnectTime, reconnectTime);

            // On each theme change the taskbar brightness is read again and pushed to the status
            // view model only when it differs from the current value.
            WindowsColorThemeUtility.StartListening();
            WindowsColorThemeUtility.ThemeColorChanged += (_, __) => 
            {
                var newIsTaskbarLight = WindowsColorThemeUtility.GetIsTaskbarLight();
                if (newIsTaskbarLight != SessionManager.Instance.statusViewModel.IsTaskbarLight) {
                    Log.Debug($"IsTaskbarLight changed {DateTime.Now} to: {newIsTaskbarLight}");
                    SessionManager.Instance.statusViewModel.IsTaskbarLight = newIsTaskbarLight;
                }
            };

            var storedToken = AuthTokenUtility.GetStoredToken();
            string? storedUsername;
            // A username read that throws counts as empty, which sends startup to the
            // browser-error or login-window branch.
            try
            {
                storedUsername = FenreNix.Properties.Settings.Default.Username;
            }
            catch (Exception ex)
            {
                Log.Debug("Exception: " + ex);
                storedUsername = "";
            }
            Log.Debug("Stored OAuth: " + (string.IsNullOrEmpty(storedToken) ? "none" : "present"));
            Log.Debug("Stored Username: " + storedUsername);
            // Login with stored credentials happens only when both the token and the username are
            // non-empty.
            if (storedToken != "" && storedUsername != "")
            {
                await sessionManager.LoginWithOAuthToken(storedToken, storedUsername);
                // A success dialog appears only when the app was launched from a browser sign-in
                // link whose exchange did not fail.
                if (e.Args.Any() && e.Args[0].StartsWith("freedom://") && !BrowserAuthenticationUtility.IsUnsuccessful) {
                    var window = new LoginSuccessWindow();
                    window.ShowDialog();
                }
            }
            else if (BrowserAuthenticationUtility.IsUnsuccessful) {
                // A failed browser sign-in with no stored credentials shows the error window
                // instead of the login form.
                var window = new LoginWrongWindow();
                window.ShowDialog();
            }
            else
            {
                OpenLoginWindow();
            }
        }

        /// <summary>
        /// Settings are saved before the proxy is unloaded and the theme listener is stopped, and
        /// the tray icon is disposed last if it was created.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            SettingsHelper.SaveSettings();
            sessionManager.UnloadProxy();
            WindowsColorThemeUtility.StopListening();
            Log.Information("Quitting app");
            notifyIcon?.Dispose(); //the icon would clean up automatically, but this is cleaner
            base.OnExit(e);
        }

        /// <summary>
        /// Static so Main can call it before any App instance exists; it works through a new
        /// ProxyManager, not the session's.
        /// </summary>
        private static void UnloadProxy()
        {
            ProxyManager proxyManager = new();
            proxyManager.ProxyEnabled(false);
            Log.Information("Unloaded proxy");
        }

        public void OpenLoginWindow()
        {
            // Dispatcher.Invoke lets callers on any thread open the window on the UI thread.
            // ShowDialog blocks until the window closes, and the Closed handler clears the field
            // so the next call builds a new window. A call made while it is open only brings the
            // existing window forward.
            Application.Current.Dispatcher.Invoke(new System.Action(() => {
                if (loginWindow == null) {
                    loginWindow = new LoginWindow();
                    loginWindow.Closed += (s, _) => { loginWindow = null; };
                    loginWindow.ShowDialog();
                } else {
                    if (!loginWindow.IsActive) {
                        loginWindow.Activate();
                    }
                }
            }));
        }

        /*
        * check and update for every time app started
        */
        private static void StartSilent()
        {
            // Waits 10 seconds, then starts the updater with /silent. Close releases the process
            // handle without waiting for the updater, and a failure to start it is only logged.
            Thread.Sleep(10000); // wait for 10s
            Log.Debug("Running updater...");
            try
            {
                Process.Start(Common.UpdaterPath, "/silent").Close();
            }
            catch (Exception e)
            {
                Log.Debug("Exception running updater: " + e);
            }
        }

        /// <summary>
        /// Displays an error message if .NET framework is not installed.
        /// </summary>
        private static void ShowDotNetVersionError() {

            // An invisible 1×1 borderless window in the top-left corner, kept out of the taskbar,
            // serves as the message box's owner while no other window exists.
            Window window = new() { AllowsTransparency = true, Background = Brushes.Transparent, WindowStyle = WindowStyle.None, Top = 0, Left = 0, Width = 1, Height = 1, ShowInTaskbar = false };
            window.Show();

            string title = "Freedom";
            string text
                = $".NET Framework {DotNetChecker.DotNetFriendlyVersionMajor} is required. "
                + $"Please install this from https://dotnet.microsoft.com/download/dotnet-framework/net{((int)DotNetChecker.DotNetVersionMajor.Version452)}";
            _ = MessageBox.Show(window, text, title, MessageBoxButton.OK);
            SentrySdk.AddBreadcrumb("Additional instance launched");
        }
    }
}
