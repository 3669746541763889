using FenreNix.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Sentry;
using Serilog;


namespace FenreNix
{
    class ProxyManager
    {
        /// <summary>
        /// Static readonly built from a const, so it already reads "localhost:7769" when first
        /// used. It is the substring that decides whether the system proxy is ours.
        /// </summary>
        static readonly string FreedomProxyHost = "localhost:" + proxyPort;
        /// <summary>
        /// Hosts merged into the system bypass list on every enable, so these local addresses are
        /// reached directly rather than through the proxy.
        /// </summary>
        readonly string[] proxyExceptions = new string[] { "vendor.example", "localhost", "127.0.0.1" };
        /// <summary>
        /// Bypass entries that match every host, which would let all traffic skip the proxy; they
        /// are stripped on each enable.
        /// </summary>
        readonly string[] disallowedProxyExceptions = new string[] { "*", "*.*" };
        StartupItemController startupItemController = new StartupItemController();
        WindowsProxyManager windowsProxyManager;

        const string proxyPort = "7769";
        const string proxyPath = "FreedomProxy.exe";

        static readonly TimeSpan rpcRetryWaitTime = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Serializes socket sends, since each blocklist update starts two RPC calls on thread-pool
        /// tasks.
        /// </summary>
        object rpcLock = new object();
        /// <summary>
        /// With the 2 second wait, a command is dropped after 10 failed attempts, roughly 20
        /// seconds of waiting.
        /// </summary>
        const int maxRpcRetries = 10;

        // When passing a string to a Windows API function, the string may not use nullptr which would be the translation of a null value
        // therefore make sure to always have a default empty value ready to pass to such functions/assignments
        string bckProxyHost = string.Empty;
        string bckProxyOverride = string.Empty;

        Process proxyProcess;

        List<string> blocklist;
        bool bckProxyEnabled = false;
        /// <summary>
        /// Set by BackupUserProxySettings; when false, RestoreUserProxySettings leaves the system
        /// settings untouched.
        /// </summary>
        bool restoreBackupProxy = false;

        public ProxyManager()
        {
            blocklist = new List<string>();

            windowsProxyManager = new WindowsProxyManager();
        }

        public List<string> BlockedSites
        {
            get
            {
                // A null list reads as a fresh empty list that is not stored. After a null
                // assignment, SendProxyProgramBlocklist therefore sends an empty blocklist.
                return blocklist != null ? blocklist : new List<string>();
            }

            set
            {
                // Only a new list reference pushes the blocklist to the proxy. Adding to the
                // current list in place needs an explicit SendProxyProgramBlocklist call.
                if (!ReferenceEquals(value, blocklist))
                {
                    blocklist = value;
                    SendProxyProgramBlocklist();
                }
            }
        }

        public void ProxyEnabled(bool enable)
        {
            if (enable)
            {
                windowsProxyManager.ProxyEnabled = true;
                SetProxyHostAndExceptions();
            }
            else
            {
                // Disabling acts only when the system proxy names our host, so a proxy the user
                // set up themselves stays enabled.
                if (windowsProxyManager.ProxyEnabled && windowsProxyManager.ProxyHost.Contains(FreedomProxyHost))
                {
                    windowsProxyManager.ProxyEnabled = false;
                    RestoreUserProxySettings();
                }
            }

            // The RunOnce unloader entry stays registered while the system proxy remains enabled,
            // ours or the user's. It is removed only when both the request and the system proxy
            // are off.
            startupItemController.ProxyUnloaderStartupOnceEnabled = enable || windowsProxyManager.ProxyEnabled;
        }

        /// <summary>
        /// The executable is started first; the backup is then taken unless the system proxy
        /// already points at our host.
        /// </summary>
        public void StartProxyProgram()
        {
            StartProxyExecutable();
            BackupUserProxySettings();
        }

        private void SetProxyHostAndExceptions()
        {
            // Example: the value written is "http=localhost:7769;https=localhost:7769", replacing
            // the host that was set. BackupUserProxySettings must run before this for the restore
            // to hold the user's host.
            windowsProxyManager.ProxyHost = "http=" + FreedomProxyHost + ";https=" + FreedomProxyHost;
            // Wildcards are removed before the fixed hosts are merged in, so no wildcard survives
            // an enable.
            RemoveDisallowedExceptions();
            AddProxyExceptions(proxyExceptions);
        }

        private void BackupUserProxySettings()
        {
            // Backup and restore happen only when the settings are the user's own. When they are
            // already ours, the bck* fields keep their empty defaults and restore is skipped.
            restoreBackupProxy = !windowsProxyManager.ProxyHost.Contains(FreedomProxyHost);

            if (!restoreBackupProxy) return;

            bckProxyEnabled = windowsProxyManager.ProxyEnabled;
            bckProxyHost = windowsProxyManager.ProxyHost;
            bckProxyOverride = windowsProxyManager.ProxyOverride;
        }

        private void RestoreUserProxySettings()
        {
            if (!restoreBackupProxy) return;

            windowsProxyManager.ProxyEnabled = bckProxyEnabled;
            windowsProxyManager.ProxyHost = bckProxyHost;
            windowsProxyManager.ProxyOverride = bckProxyOverride;
        }

        public void StopProxyProgram()
        {
            // Disabling comes first, so the system proxy stops pointing at the local port before
            // the process listening on it is killed.
            ProxyEnabled(false);
            StopProcessName(proxyPath);
        }

        public void RemoveDisallowedExceptions()
        {
            // A notification appears only when at least one wildcard was actually present and
            // removed.
            if (RemoveProxyExceptions(disallowedProxyExceptions))
            {
                try
                {
                    // Any failure in finding or showing the tray icon is reported to Sentry and
                    // swallowed, so the settings change still stands.
                    var taskbarIcon = (TaskbarIcon)App.Current.TryFindResource("FreedomNotifyIcon");
                    taskbarIcon.ForceCreate(true);
                    taskbarIcon.ShowNotification("Freedom", "Wildcard proxy exception removed", NotificationIcon.Info);
                }
                catch (Exception error)
                {
                    SentrySdk.CaptureException(error);
                }
            }
        }

        private void AddProxyExceptions(string[] exceptions)
        {
            // Union keeps the current entries in order, appends the missing ones and drops
            // duplicates. Example: "a.com;localhost" becomes a.com, localhost, then the two
            // missing fixed hosts.
            String[] updatedExceptions = CurrentProxyExceptions().Union(exceptions).ToArray();
            SetProxyExceptions(updatedExceptions);
        }

        private bool RemoveProxyExceptions(string[] exceptions)
        {
            var currentExceptions = CurrentProxyExceptions();
            var currentRemoveExceptions = currentExceptions.Intersect(exceptions).ToArray();
            // When none of the listed entries is present, nothing is written and the override
            // stays exactly as it was.
            if (currentRemoveExceptions.Length == 0)
            {
                return false;
            }
            String[] updatedExceptions = currentExceptions.Except(exceptions).ToArray();
            SetProxyExceptions(updatedExceptions);
            Log.Debug("INFO: Proxy Exceptions Removed: " + String.Join(";", currentRemoveExceptions));

            return true;
        }

        private String[] CurrentProxyExceptions()
        {
            // A null override reads as empty, and the empty pieces left by doubled or trailing
            // semicolons are dropped.
            return (windowsProxyManager.ProxyOverride ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void SetProxyExceptions(string[] exceptions)
        {
            windowsProxyManager.ProxyOverride = String.Join(";", exceptions);
        }


        /// <summary>
        /// Each present value adds a space-prefixed flag, while zero IDs and an empty account type
        /// are left out. Example: UserID 5, DeviceID 0 and AccountType "pro" give " -user-id=5
        /// -account-type=pro".
        /// </summary>
        private String UserInfoArguments()
        {
            var args = "";

            var sessionManager = SessionManager.Instance;
            if (sessionManager.UserID != 0)
            {
                args += " -user-id=" + sessionManager.UserID;
            }
            if (sessionManager.DeviceID != 0)
            {
                args += " -device-id=" + sessionManager.DeviceID;
            }
            if (sessionManager.AccountType != "")
            {
                args += " -account-type=" + sessionManager.AccountType;
            }

            return args;
        }

        private void StartProxyExecutable()
        {
            // GetFullPath resolves the relative name against this process's current directory. The
            // child's working directory is set separately to the application base directory.
            var appPath = Path.GetFullPath(proxyPath);
            var startInfo = new ProcessStartInfo(appPath);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            startInfo.WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            // Only the port goes on the command line; the blocklist and account details arrive
            // later over RPC.
            startInfo.Arguments += " -port=" + proxyPort;

            try
            {
                // On a Win32Exception, such as a missing executable, proxyProcess keeps its
                // earlier value and the user sees an alert.
                proxyProcess = Process.Start(startInfo);
            }
            catch (Win32Exception e)
            {
                Log.Debug("Win32 Exception:" + e);
                ShowLaunchErrorAlert(proxyPath, e.Message);
                SentrySdk.CaptureException(e);
            }
        }

        private void StopProcessName(string exePath)
        {
            // Process names omit the extension, so every running process with this name is killed,
            // including ones this instance did not start.
            var truncProcPath = Path.GetFileNameWithoutExtension(exePath);
            var procs = Process.GetProcessesByName(truncProcPath);

            foreach (var proc in procs)
            {
                try
                {
                    proc.Kill();
                }
                catch (InvalidOperationException e)
                {
                    // A process that exited between listing and Kill lands here, and the rest of
                    // the list is still processed.
                    Log.Debug("Exception:" + e);
                }
                catch (Win32Exception e)
                {
                    Log.Debug("Exception (Problem stopping " + exePath + "):" + e);
                }
            }
        }

        public void CheckProxyStatus(string oauthToken)
        {
            var truncProcPath = Path.GetFileNameWithoutExtension(proxyPath);
            var procs = Process.GetProcessesByName(truncProcPath);

            var proxyRunning = procs.Length != 0;
            Log.Debug($"Proxy Processes: {procs.Length}");
            if (!proxyRunning)
            {
                StartProxyExecutable();
                Log.Debug($"Restarted Proxy");
                // A restarted process is sent the current blocklist and account properties. The
                // backup of the user's proxy settings is not retaken here.
                SendProxyProgramBlocklist();
            }
        }

        private async void SendRpcCommand(String method, Object parameters = null)
        {
            // Example payload: {"method":"FreedomProxy.BlockSites","params":[["a.com"]],"id":1}.
            // The id is always 1.
            var payload = JsonConvert.SerializeObject(new Dictionary<string, Object> {
                { "method", method },
                { "params", parameters},
                { "id", 1 }
            });

            Log.Debug("RPC payload: " + payload);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            int tries = 0;
            while (tries < maxRpcRetries)
            {
                try
                {
                    // Temporary client isn't super efficient, but simplest implementation
                    // If you need frequent RPC commmunication, use persistent client
                    lock (rpcLock)
                    {
                        // Each attempt opens a new connection and sends the payload in one Send
                        // call; no reply is read.
                        using (Socket rpcClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                        {
                            IPEndPoint rpcEndpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 7770);
                            rpcClient.Connect(rpcEndpoint);
                            var bytes = rpcClient.Send(payloadBytes);
                            Log.Debug($"RPC bytes sent: {bytes}");
                            rpcClient?.Disconnect(false);
                            return;
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // Only a SocketException, such as a refused connect while the proxy is not yet
                    // listening, leads to a retry. The delay runs after the lock has been
                    // released.
                    tries++;
                    Log.Debug($"RPC socket error: {ex}, retry attempt: {tries}");
                    // hold off communication for a period of time for each retry
                    await Task.Delay(rpcRetryWaitTime);
                    continue;
                }
            }

            // Once all retries are used up, the failure is only logged; callers are not told.
            var error = $"Failed to send {method} command to proxy";
            Log.Debug("ERROR: " + error);
        }

        // may be also used to reset the blocklist
        public void SendProxyProgramBlocklist()
        {
            // Empty entries become "*". Example: ["a.com", ""] is sent as ["a.com", "*"].
            var filteredSites = BlockedSites
                .Select(site => site == "" ? "*" : site)
                .ToList();
            
            var blocklistString = string.Join(",", filteredSites);
            Log.Debug($"Updating proxy blocklist (Size: {BlockedSites.Count}): [{blocklistString}]");

            Task.Run(() =>
            {
                // The list is wrapped in a one-element array, so the proxy receives [[...]] as its
                // params.
                SendRpcCommand("FreedomProxy.BlockSites", new[] { filteredSites });
            });
            Log.Debug("Blocklist sent");

            // send user info as a separate command after initial blocklist
            var userInfo = new Dictionary<string, Object>();

            // Only nonzero IDs and a nonempty account type are included, each as a string; when
            // none is present, an empty object is sent.
            var sessionManager = SessionManager.Instance;
            if (sessionManager.UserID != 0)
            {
                userInfo["userID"] = sessionManager.UserID.ToString();
            }
            if (sessionManager.DeviceID != 0)
            {
                userInfo["deviceID"] = sessionManager.DeviceID.ToString();
            }
            if (sessionManager.AccountType != "")
            {
                userInfo["accountType"] = sessionManager.AccountType;
            }

            // This task and the blocklist task run independently. The lock in SendRpcCommand keeps
            // their sends from overlapping, but it does not fix their order.
            Task.Run(() =>
            {
                SendRpcCommand("FreedomProxy.UpdateProperties", new[] { userInfo });
            });
        }

        private void ShowLaunchErrorAlert(string path, string exceptionMessage)
        {
            // Invoke runs the alert on the UI thread and blocks the caller until the box is
            // dismissed, so the alert also works when a launch is reached from another thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // A 1x1 transparent, borderless window hidden from the taskbar serves as the owner
                // of the message box.
                var blankWindow = new Window { AllowsTransparency = true, Background = Brushes.Transparent, WindowStyle = System.Windows.WindowStyle.None, Top = 0, Left = 0, Width = 1, Height = 1, ShowInTaskbar = false };
                blankWindow.Show();
                var caption = "Freedom Error";
                var message = "There was a problem launching "+path+": "+exceptionMessage+". Please contact support@vendor.example.";
                MessageBox.Show(blankWindow, message, caption);
            }));
            SentrySdk.AddBreadcrumb("Proxy Launch Failed");
        }
    }
}
