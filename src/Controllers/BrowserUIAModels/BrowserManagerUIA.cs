/*
 * Watches top-level windows and passes each one whose title names a known browser to that
 * browser's BrowserUIA, along with the caller's block callback. Windows arrive two ways. Start and
 * UpdateBlock scan every window on the calling thread. Title-change events from
 * WindowTitleSubscribe are queued for a long-running worker started in the constructor. Both paths
 * end in HandleWindow, so they can run at the same time. The browser table is rebuilt whenever the
 * LegacyInputBlocking setting changes, and that setting picks each browser's block strategy. Start
 * subscribes to title events on the UI thread, and Stop closes that subscription.
 */
using FenreNix.Controllers.BrowserUIAModels.Strategies;
using FenreNix.Views;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels
{
    public class BrowserManagerUIA : IBrowserManagerUIA
    {
        /// <summary>
        /// Returns the current list object itself, so a caller holding it after a settings rebuild
        /// keeps seeing the old entries.
        /// </summary>
        public List<BrowserUIA> Browsers => this.browsers;

        private List<BrowserUIA> browsers = new();

        private WindowTitleSubscribe windowTitleSubscribe;

        /// <summary>
        /// Set by Start and UpdateBlock and read on each HandleWindow call, so a new callback
        /// applies to the next window handled on either thread.
        /// </summary>
        private Func<string, string, bool> blockUrlCallback;

        /// <summary>
        /// Holds window handles from title-change events; the handler added in Start fills it, and
        /// the constructor's worker loop is its one consumer.
        /// </summary>
        private readonly BlockingCollection<IntPtr>
            windowQueue = new BlockingCollection<IntPtr>();

        /// <summary>
        /// Cancelled only by the finalizer, which ends the worker loop's wait.
        /// </summary>
        private readonly CancellationTokenSource
            windowQueueToken = new CancellationTokenSource();

        public BrowserManagerUIA()
        {
            // LongRunning gives the loop a thread of its own, because Take blocks it between
            // events.
            Task.Factory.StartNew(() =>
            {
                while (!windowQueueToken.IsCancellationRequested)
                {
                    // Take waits until a handle is queued or the token is cancelled, and handles
                    // are processed one at a time in arrival order.
                    this.HandleWindow(windowQueue.Take(windowQueueToken.Token));
                }
            }, TaskCreationOptions.LongRunning);

            // The table is built before the settings handler is attached, so HandleWindow never
            // sees an empty list after construction.
            this.InitializeBrowsers();

            Properties.Settings.Default.PropertyChanged += new PropertyChangedEventHandler((sender, args) =>
            {
                if (args.PropertyName == "LegacyInputBlocking")
                {
                    // Rebuilds the whole table because the setting decides the block strategy for
                    // every entry.
                    this.InitializeBrowsers();
                    // RemoveAllEventHandlers clears every UI Automation event handler this process
                    // has registered, not just the ones tied to browsers.
                    Automation.RemoveAllEventHandlers();
                }
            });
        }

        /// <summary>
        /// List order matters: HandleWindow takes the first entry whose title is contained in the
        /// window title. A new list replaces the old one whole, so a thread reading the old list
        /// is not disturbed.
        /// </summary>
        private void InitializeBrowsers()
        {
            var browsers = new List<BrowserUIA>();
            // Each tuple holds the title text to match, the strategy for reading the URL, the
            // block strategy used by default, and the one used when LegacyInputBlocking is on.
            foreach (var (name, getUrlStrategy, blockDefaultStrategy, blockLegacyStrategy) in new List<(
            string, IGetUrlStrategy, IBlockStrategy, IBlockStrategy)>
            {
                (
                    "Edge",
                    new AcceleratorKeyStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Chrome",
                    new AccessOrAcceleratorKeyGetUrlStrategy("Ctrl+L"),
                    new LegacyValuePatternBlockStrategy(),
                    new ValuePatternBlockStrategy()
                ),
                (
                    "Firefox",
                    new AutomationIdGetUrlStrategy("urlbar-input"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Opera",
                    new AutomationIdGetUrlStrategy("view_1005"),
                    new ControlLBlockStrategy(),
                    new ControlLBlockStrategy()
                ),
                (
                    "Brave",
                    new AcceleratorKeyStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Internet Explorer",
                    new AccessKeyGetUrlStrategy("Alt+D"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Vivaldi",
                    new EditControlTypeGetUrlStrategy(0),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Whale",
                    new AccessOrAcceleratorKeyGetUrlStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "AVG Secure Browser",
                    new AccessOrAcceleratorKeyGetUrlStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Xvast",
                    new AccessOrAcceleratorKeyGetUrlStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Sidekick",
                    new AccessOrAcceleratorKeyGetUrlStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "LibreWolf",
                    new AutomationIdGetUrlStrategy("urlbar-input"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Waterfox",
                    new AutomationIdGetUrlStrategy("urlbar-input"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
                (
                    "Comet",
                    new AcceleratorKeyStrategy("Ctrl+L"),
                    new ValuePatternBlockStrategy(),
                    new LegacyValuePatternBlockStrategy()
                ),
            })
            {
                // With LegacyInputBlocking on, Firefox gets LegacyValuePatternBlockStrategy;
                // Chrome's third and fourth elements are in the other order, so it gets
                // ValuePatternBlockStrategy.
                var blockStrategy = Properties.Settings.Default.LegacyInputBlocking ? blockLegacyStrategy : blockDefaultStrategy;
                browsers.Add(new BrowserUIA(name, getUrlStrategy, blockStrategy));
            }

            this.browsers = browsers;
        }

        public void Start(Func<string, string, bool> blockUrlCallback)
        {
            // The callback is stored before the scan, so the scan already uses it.
            this.blockUrlCallback = blockUrlCallback;
            // Runs on the caller's thread and returns only after every current window has been
            // handled.
            this.HandleAllWindows();
            // Invoke blocks until the UI thread has run the lambda, and the null check means only
            // one subscription exists while the field is set.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.windowTitleSubscribe == null)
                {
                    this.windowTitleSubscribe = new WindowTitleSubscribe();

                    WindowTitleSubscribe.WindowTitleChanged += (_, window) =>
                    {
                        // The handler only enqueues the handle, so the raising thread is not held
                        // up by UI Automation work.
                        this.windowQueue.Add(window);
                    };
                }
            });
        }

        public void Stop()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.windowTitleSubscribe != null)
                {
                    // Closed on the UI thread where it was created, and cleared so a later Start
                    // builds a new one.
                    this.windowTitleSubscribe.Close();
                    this.windowTitleSubscribe = null;
                }
            });
        }

        public void HandleAllWindows()
        {
            // Exceptions thrown while a browser handles a window are caught inside HandleWindow,
            // so one failing window does not stop the scan.
            foreach (var window in WindowControl.GetAllWindows())
            {
                this.HandleWindow(window);
            }
        }

        private void HandleWindow(IntPtr window)
        {
            var title = WindowControl.GetTitle(window);

            // Windows with empty or blank titles cannot match any entry and are skipped.
            if (string.IsNullOrWhiteSpace(title))
            {
                return;
            }

            // The first entry whose title is a substring wins. For example, "Docs - Google Chrome"
            // contains "Chrome" and goes to the Chrome entry, but a title containing both "Edge"
            // and "Chrome" goes to Edge.
            var browser = this.browsers.FirstOrDefault(it => title.Contains(it.WindowTitle));
            if (browser != null)
            {
                try
                {
                    browser.HandleWindow(window, title, this.blockUrlCallback, false);
                }
                catch (Exception e)
                {
                    // The exception is logged only when DebuggingUIA is on and is otherwise
                    // dropped.
                    this.LogErrorUIA(e, "Exception when blocking browser", browser.WindowTitle);
                }
            }
        }

        private void LogErrorUIA(Exception exception, string message, string title)
        {
            if (Properties.Settings.Default.DebuggingUIA)
            {
                Log.Error(exception, "[" + title + "] - " + message);
            }
        }

        public void UpdateBlock(Func<string, string, bool> blockUrlCallback)
        {
            this.blockUrlCallback = blockUrlCallback;

            // Rescans only while a title subscription exists, that is, between Start and Stop;
            // otherwise only the callback changes.
            if (this.windowTitleSubscribe != null)
            {
                this.HandleAllWindows();
            }
        }

        ~BrowserManagerUIA()
        {
            // Cancels the token so a Take in progress stops waiting.
            this.windowQueueToken.Cancel();
        }
    }
}
