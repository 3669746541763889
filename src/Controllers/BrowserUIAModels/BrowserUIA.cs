/*
 * Finds the address-bar element of one browser window through UI Automation, reads its URL and
 * runs a block strategy when the caller's callback asks for it. The get-URL strategy finds the
 * element, and the result is cached per window handle. The block strategy acts on a freshly found
 * element. After a block, a one-shot timer rechecks the window 10 seconds later; a window that
 * does not yet show the block page is blocked again, for up to four rechecks. Fullscreen windows
 * can instead be handled by killing their process.
 */
using FenreNix.Controllers.BrowserUIAModels.Strategies;
using FenreNix.Utilities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using static FenreNix.Utilities.KeyboardHookUtility;

namespace FenreNix.Controllers.BrowserUIAModels
{
    public class BrowserUIA
    {
        /// <summary>
        /// Used as the label in debug log lines and to choose the extra delay for "Vivaldi".
        /// </summary>
        public string WindowTitle { get; set; }
        public IGetUrlStrategy GetUrlStrategy { get; }
        public IBlockStrategy BlockStrategy { get; }

        /// <summary>
        /// Address-bar elements per window handle, fetched again when missing, null or reporting an
        /// all-zero bounding rectangle; entries are not removed here.
        /// </summary>
        private Dictionary<IntPtr, AutomationElement> cachedUrlElements = new Dictionary<IntPtr, AutomationElement>();
        /// <summary>
        /// The pending recheck timer for each window, with the number of further rechecks still
        /// allowed after it fires.
        /// </summary>
        private Dictionary<IntPtr, (Timer timer, int remainingChecks)> blockingRecheckTimers = new Dictionary<IntPtr, (Timer, int)>();

        public BrowserUIA(string windowTitle, IGetUrlStrategy getUrlStrategy, IBlockStrategy blockStrategy)
        {
            this.WindowTitle = windowTitle;
            this.GetUrlStrategy = getUrlStrategy;
            this.BlockStrategy = blockStrategy;
        }

        /// <summary>
        /// A normal call (isRecheck false) cancels any pending recheck for the window, so only
        /// rechecks keep the chain alive. One call at a time, as the worker, a full scan and the
        /// recheck timers share the dictionaries.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void HandleWindow(IntPtr window, string windowTitle, Func<string, string, bool> blockCallback, bool isRecheck)
        {
            // A window that no longer exists always loses its pending recheck. A live window loses
            // it only on a normal call, so a call made from Recheck keeps the chain going.
            var windowExists = IsWindow(window);
            if(!windowExists || !isRecheck)
            {
                if (blockingRecheckTimers.ContainsKey(window))
                {
                    blockingRecheckTimers[window].timer.Dispose();
                    blockingRecheckTimers.Remove(window);
                }
            }

            // When CheckWindowFullScreen returns true it has already killed the process, so no URL
            // handling follows.
            if (!windowExists || CheckWindowFullScreen(window))
            {
                return;
            }

            var browserHandle = AutomationElement.FromHandle(window);


            if (ShouldRefreshCache(window))
            {
                // A null result is cached as well and fetched again on the next call, because
                // ShouldRefreshCache treats null as missing.
                cachedUrlElements[window] = GetUrlStrategy.GetUrlElement(browserHandle);
            }
            var urlElement = cachedUrlElements[window];

            if (ValidateUrlElement(urlElement, window))
            {
                var url = GetUrlValue(urlElement);
                // A blank or unreadable URL never blocks, so the callback only ever sees non-blank
                // values.
                if (ShouldBlock(blockCallback, url, windowTitle))
                {
                    Block(browserHandle, window);
                }
            }
        }

        private bool ShouldRefreshCache(IntPtr window)
        {
            if (!cachedUrlElements.ContainsKey(window) || cachedUrlElements[window] == null)
            {
                return true;
            }


            // An element reporting an all-zero bounding rectangle is treated as stale and looked
            // up again.
            if (cachedUrlElements[window].Current.BoundingRectangle == new Rect(0, 0, 0, 0))
            {
                return true;
            }

            return false;
        }

        private static bool ShouldBlock(Func<string, string, bool> blockCallback, string url, string windowTitle)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            return blockCallback(url, windowTitle);
        }

        private void Block(AutomationElement browserHandle, IntPtr window)
        {
            LogDebugUIA("Started blocking");
            // LastEnabled on the keyboard hook is stamped before any block strategy sends input.
            KeyboardHookUtility.LastEnabled = DateTime.Now;

            // The element is searched again here instead of taken from the cache, so the block
            // acts on the element present now.
            BlockStrategy.Block(GetUrlStrategy.GetUrlElement(browserHandle));
            LogDebugUIA("Successfully blocked");

           
            // Worked trace: the first block finds no entry and stores a timer with 3 remaining.
            // Each recheck that blocks again counts down through 2, 1 and 0. The next block finds
            // 0, removes the entry and schedules nothing, which makes four rechecks in all.
            Timer recheckTimer = null;
            int remainingChecks = 3;
            if (blockingRecheckTimers.ContainsKey(window))
            {
                var oldRemainingChecks = blockingRecheckTimers[window].remainingChecks;
                if (oldRemainingChecks > 0)
                {
                    // A due time of 10000 ms with an infinite period makes the timer fire once.
                    recheckTimer = new Timer(Recheck, window, 10000, Timeout.Infinite);
                    remainingChecks = oldRemainingChecks - 1;
                }

                blockingRecheckTimers.Remove(window);
            } else
            {
                recheckTimer = new Timer(Recheck, window, 10000, Timeout.Infinite);
            }

            if (recheckTimer != null)
            {
                blockingRecheckTimers.Add(window, (recheckTimer, remainingChecks));
            }
        }

        /// <summary>
        /// Runs on a timer thread. A window already showing the block page is left alone; otherwise
        /// it is handled with a callback that always blocks. A window gone by then is only logged.
        /// </summary>
        private void Recheck(object state)
        {
            try
            {
                // The state is the window handle boxed when the timer was created.
                var window = (IntPtr)state;
                var title = WindowControl.GetTitle(window);
                if (!title.StartsWith(Common.FreedomBlockedPageTitle))
                {
                    // The callback always returns true, so any non-blank URL is blocked again;
                    // passing true for isRecheck keeps the entry so Block can count down.
                    HandleWindow(window, title, (url, windowTitle) => true, true);
                }
            }
            catch (Exception e)
            {
                LogDebugUIA("Exception when rechecking: " + e);
            }
        }

        private string GetUrlValue(AutomationElement urlElement)
        {
            LogDebugUIA("Getting url element value");
            // Windows labelled "Vivaldi" wait 250 ms before their value is read.
            if (WindowTitle == "Vivaldi")
            {
                Thread.Sleep(250);
            }
            // An element without ValuePattern gives null, and ShouldBlock then returns false.
            if (urlElement.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern))
            {
                
                string val = ((ValuePattern) pattern).Current.Value;
                LogDebugUIA("Url value = " + val);
                return val;
            }

            return null;
        }

        private bool ValidateUrlElement(AutomationElement urlElement, IntPtr window)
        {
            var isNull = urlElement == null;
            if (isNull)
            {
                LogDebugUIA("Url element is null");
            }
            return !isNull;
        }

        private void LogDebugUIA(string message)
        {
            // For example, a timestamp 13 hours old clears and saves the setting, and this message
            // is dropped.
            if (Properties.Settings.Default.DebuggingUIA)
            {

                // Debug logging turns itself off once 12 hours have passed since the timestamp.
                if ((DateTime.Now - Properties.Settings.Default.DebuggingUIATimestamp).TotalHours >= 12)
                {
                    Properties.Settings.Default.DebuggingUIA = false;
                    Properties.Settings.Default.Save();
                    return;
                }
                Log.Information("[" + WindowTitle + "] - " + message);
            }
        }

        private bool CheckWindowFullScreen(IntPtr window)
        {
            // The process id comes from the window's owning thread, so the kill ends the whole
            // browser process and not just this window.
            if (Properties.Settings.Default.BlockFullscreenBrowsers && WindowControl.IsWindowFullScreen(window))
            {
                LogDebugUIA("Browser is probably in fullscreen");
                GetWindowThreadProcessId(window, out uint processID);
                var process = Process.GetProcessById((int)processID);
                LogDebugUIA("Found process: " + process.ProcessName);
                process.Kill();
                LogDebugUIA("Process is killed");
                return true;
            }
            return false;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Returns true only while the handle names an existing window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);
    }
}
