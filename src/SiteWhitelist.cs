/*
 * Keeps the user's list of allowed sites in application settings, with helpers that trim,
 * normalize and validate entries and expand a site into its variants with and without a subdomain
 * prefix or trailing slash. WindowControl, in the same file, wraps user32 calls to list top-level
 * windows, read titles and test whether a window covers its whole monitor, and walks UI Automation
 * trees to collect edit controls.
 */
using Sentry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using FenreNix.Utilities;
using System.Text.RegularExpressions;

namespace FenreNix
{
    public static class SiteWhitelist
    {
        /// <summary>
        /// A failed read is sent to Sentry, and it and a null setting both give an empty list;
        /// entries come back trimmed in a new list.
        /// </summary>
        public static List<string> Stored()
        {
            var whitelist = new List<string>();
            try
            {
                whitelist = Properties.Settings.Default.WhitelistedSites;
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            if (whitelist == null)
                whitelist = new List<string>();

            return whitelist.Select(RemoveWhiteSpaces).ToList();
        }

        public static void Save(List<string> whitelist)
        {
            // Replaces the setting and writes all settings to disk.
            Properties.Settings.Default.WhitelistedSites = whitelist;
            Properties.Settings.Default.Save();
        }

        public static string NormalizeSite(string site)
        {
            site = RemoveWhiteSpaces(site);
            var prefix = new List<string> {"http", "https"};
            foreach (var s in prefix)
            {
                var httpPrefix = $"{s}://";
                if (site.StartsWith(httpPrefix))
                    site = site.Substring(httpPrefix.Length);
            }

            if (site.EndsWith("/"))
                site = site.Substring(0, site.Length - 1);

            return site.ToLowerInvariant();
        }

        public static bool ValidSite(string site)
        {
            // Accepts an optional scheme, dot-separated labels, a final label of two or more
            // characters, an optional port (a colon with any digits, none included), an optional
            // path from "/" onward, and surrounding spaces. The character classes also admit
            // characters from U+00A1 to U+FFFF.
            var protocolPart = "(?:https?://)?";
            var topLevelDomain = "(?:\\.(?:[a-zA-Z\\u00a1-\\uffff0-9]{2,}))";
            var portNumber = "(?::[0-9]*)?";
            var firstPart = "[a-zA-Z\\u00a1-\\uffff0-9]";
            // A hyphen may only sit between characters and never repeats: "a-b" matches, but "-a",
            // "a-" and "a--b" do not. Each hyphen starts its own group, so a name that fails is
            // not retried in every split of its letters.
            var domainName = $"{firstPart}+(?:-{firstPart}+)*";

            var webpagePathSearchParams = "(?:/.*)?";
            string pattern = "^ *" + protocolPart + "(?:" + domainName + ")(?:\\." + domainName + ")*" + topLevelDomain + portNumber + webpagePathSearchParams + " *$";
            Match m = new Regex(pattern).Match(site);
            if (m.Success)
                return true;

            // Support localhost and 127.0.0.1
            Match m2 = new Regex("^ *" + protocolPart + "(?:localhost|127\\.0\\.0\\.1)" + portNumber + webpagePathSearchParams + " *$").Match(site);
            return m2.Success;
        }

        public static void NormalizeStoredSites()
        {
            var whitelist = Stored();

            // Compared as sets, so the list is saved only when normalizing changes membership:
            // ["Example.com", "example.com/"] saves ["example.com"], while ["a.com", "a.com"] is
            // left unsaved and keeps its duplicate.
            var origSet = new HashSet<string>(whitelist);
            var normalizedSet = new HashSet<string>(whitelist.Select(x => NormalizeSite(x)));

            if (!origSet.SetEquals(normalizedSet))
                Save(normalizedSet.ToList());
        }

        /// <summary>
        /// Lazily yields the site, then the same site with the Common.SubDomainName prefix removed
        /// (first occurrence) if present, or added if absent.
        /// </summary>
        public static IEnumerable<string> PrePopulateWithSubdomain(string site)
        {
            yield return site;
            yield return site.StartsWith(Common.SubDomainName) ? StringUtility.ReplaceFirst(site, Common.SubDomainName, string.Empty) : Common.SubDomainName + site;
        }

        /// <summary>
        /// Yields the site, then its counterpart: "a.com" gives "a.com" and "a.com/"; "a.com/"
        /// gives "a.com/" and "a.com".
        /// </summary>
        public static IEnumerable<string> PrePopulateWithTrailingSlash(string site)
        {
            yield return site;
            yield return site.EndsWith("/") ? site.Substring(0, site.Length - 1) : $"{site}/";
        }

        private static string RemoveWhiteSpaces(string site)
        {
            return site.Trim();
        }
    }

    public class WindowControl
    {
        /// <summary>
        /// Control structure
        /// </summary>
        internal struct RECT
        {
            internal int left;
            internal int top;
            internal int right;
            internal int bottom;
        }

        /// <summary>
        /// Control structure
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        internal class MonitorInfo
        {
            /// <summary>
            /// The size field is set to the marshaled size of the class, which GetMonitorInfo reads
            /// to know which structure it was given.
            /// </summary>
            public int Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MonitorInfo));
            public RECT MonitorArea;
            public RECT WorkArea;
            public int Flags = 0;
        }

        public delegate bool Win32Callback(IntPtr hwnd, IntPtr lParam);

        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        protected static extern bool EnumWindows(Win32Callback enumProc, IntPtr lParam);

        /// <summary>
        /// EnumWindows callback: the pointer is a GCHandle to the caller's list, each handle is
        /// appended, and returning true continues the enumeration.
        /// </summary>
        private static bool EnumWindow(IntPtr handle, IntPtr pointer)
        {
            GCHandle gch = GCHandle.FromIntPtr(pointer);

            List<IntPtr> list = gch.Target as List<IntPtr>;

            list.Add(handle);

            return true;
        }

        public static List<IntPtr> GetAllWindows()
        {
            Win32Callback enumProc = new Win32Callback(EnumWindow);
            List<IntPtr> list = new List<IntPtr>();

            // The GCHandle keeps the list reachable while native code holds its pointer; it is
            // freed in finally even if enumeration throws.
            GCHandle listHandle = GCHandle.Alloc(list);

            try
            {
                EnumWindows(enumProc, GCHandle.ToIntPtr(listHandle));
            }
            finally
            {
                if (listHandle.IsAllocated)
                    listHandle.Free();
            }
            return list;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

        [System.Runtime.InteropServices.DllImport("User32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int GetWindowText(IntPtr windowHandle, System.Text.StringBuilder stringBuilder, int nMaxCount);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        internal static extern int GetWindowTextLength(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, MonitorInfo lpMonitorInfo);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        public static string GetTitle(IntPtr handle)
        {
            int length = GetWindowTextLength(handle);

            // One extra character for the terminating null; a window without text gives an empty
            // string.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(length + 1);

            GetWindowText(handle, sb, sb.Capacity);

            return sb.ToString();
        }

        /// <summary>
        /// Depth-first walk through enabled control elements, appending each Edit control to ret in
        /// tree order; returns the same list it was given.
        /// </summary>
        public static List<AutomationElement> GetEditElement(AutomationElement rootElement, List<AutomationElement> ret)
        {

            Condition controlElementCondition = new PropertyCondition(AutomationElement.IsControlElementProperty, true);
            Condition enabledCondition = new PropertyCondition(AutomationElement.IsEnabledProperty, true);
            TreeWalker edit_walker = new System.Windows.Automation.TreeWalker(new AndCondition(controlElementCondition, enabledCondition));

            AutomationElement currentElement = edit_walker.GetFirstChild(rootElement);
            while (currentElement != null)
            {
                if (currentElement.Current.ControlType.ProgrammaticName == "ControlType.Edit")
                {
                    ret.Add(currentElement);
                }
                GetEditElement(currentElement, ret);
                currentElement = edit_walker.GetNextSibling(currentElement);
            }
            return ret;
        }

        public static bool IsWindowFullScreen(IntPtr handle)
        {
            // Flag 1 is MONITOR_DEFAULTTOPRIMARY, so a window on no monitor is measured against
            // the primary one.
            IntPtr monitor = MonitorFromWindow(handle, 1);
            WindowControl.MonitorInfo monitorInfo = new WindowControl.MonitorInfo();
            RECT rect;
            if (WindowControl.GetMonitorInfo(monitor, monitorInfo) && GetWindowRect(handle, out rect))
            {
                var screen = monitorInfo.MonitorArea;
                // Compared with the full monitor area, not the work area, so a maximized window
                // beside a visible taskbar does not count as full screen.
                if (screen.bottom == rect.bottom && screen.left == rect.left && screen.right == rect.right && screen.top == rect.top)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
