/*
 * Describes running applications as WindowsApp records and holds the process names used to hide
 * system and own processes from an application list. Two records are equal when process name and
 * path match, the same two fields the hash code combines, so sets and dictionaries treat them
 * consistently. Ordering is by process name, then description, and records round-trip through a
 * colon-joined string of escaped fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FenreNix
{
    public class WinApplications
    {
        public class WindowsApp : IComparer<WindowsApp>, IEquatable<WindowsApp>
        {
            public Process process { get; set; }
            public string processName { get; set; }
            public string title { get; set; }
            public string path { get; set; }
            public string description { get; set; }

            public override string ToString()
            {
                return $"Process: name: {processName}, title: {title}, path: {path}";
            }

            /// <summary>
            /// Compares the two arguments, not this instance, so any WindowsApp can serve as the
            /// comparer; strings use culture-aware CompareTo.
            /// </summary>
            public int Compare(WindowsApp x, WindowsApp y)
            {
                if (x.processName != y.processName)
                    return x.processName.CompareTo(y.processName);
                else
                    return x.description.CompareTo(y.description);
            }

            public override int GetHashCode()
            {
                // Null and empty names or paths each contribute 0 to the XOR.
                int hashProcessName = string.IsNullOrEmpty(this.processName) ? 0 : this.processName.GetHashCode();
                int hashPath = string.IsNullOrEmpty(this.path) ? 0 : this.path.GetHashCode();

                return hashProcessName ^ hashPath;
            }

            public bool Equals(WindowsApp other)
            {
                return (this.processName == other.processName && this.path == other.path);
            }

            public string Serialize()
            {
                var parts = new List<string>();
                // EscapeDataString encodes ':' as %3A, so the only raw colons are the two
                // separators: path "C:\x.exe" becomes "C%3A%5Cx.exe".
                parts.Add(Uri.EscapeDataString(this.processName));
                parts.Add(Uri.EscapeDataString(this.path));
                parts.Add(Uri.EscapeDataString(this.description));
                return String.Join(":", parts);
            }

            public static WindowsApp Deserialize(string appString)
            {
                var app = new WindowsApp();
                // Splits into at most three parts, so any extra raw colons stay in the
                // description; fewer than three parts returns null.
                var parts = appString.Split(new char[] { ':' }, 3);
                if (parts.Length == 3)
                {
                    app.processName = Uri.UnescapeDataString(parts[0]);
                    app.path = Uri.UnescapeDataString(parts[1]);
                    app.description = Uri.UnescapeDataString(parts[2]);
                    return app;
                }
                return null;
            }
        }

        /// <summary>
        /// Matched by exact, case-sensitive name with the default string comparer.
        /// </summary>
        public static HashSet<string> HiddenApps = new HashSet<string>(new[]
        {
            // Applications hidden from the list enumeration
            "Freedom",
            "FreedomBlocker",
            "FreedomProxy",

            // Generic windows processes
            "explorer",
            "svchost",
            "winlogon",
            "ShellExperienceHost",
            "smartscreen",
            "RuntimeBroker",
            "InstallAgent",
            "conhost",
            "PickerHost",
            "dllhost",
            "ApplicationFrameHost",
            "taskhostw",
            "igfxEM",
            "igfxHK",
            "igfxTray",
            "MSASCuiL",
            "taskhostex",
            "smss",
            "csrss",
            "wininit",
            "services",
            "lsass",
            "dwm",
            "igfxCUIService",
            "PresentationFontCache",
            "ctfmon",
            "spoolsv",
            "wlanext",
            "OfficeClickToRun",
            "IpOverUsbSvc",
            "ServiceHub.Power",
            "SecurityHealthService",
            "MsMpEng",
            "SearchIndexer",
            "NisSrv",
            "sedsvc",
            "LogonUI",
            "TabTip",
            "WmiPrvSE",
            "ServiceHub.Power",
            "StandardCollector.Service",
            "LogiRegistryService",
            "rdpinput",
            "LMS",
            "DbxSvc",
            "Idle",
            "System",
            "Registry"
        });

        private static List<string> hiddenSuffixes = new List<string>(new[]
        {
            "host",
            "agent",
            "broker"
        });

        /// <summary>
        /// Lowercases the name and tests its ending: "PickerHost" gives true, "hostname" gives
        /// false.
        /// </summary>
        public static bool NameContainsHiddenSuffix(string processName)
        {
            return hiddenSuffixes.Any(it => processName.ToLower().EndsWith(it));
        }
    }
}
