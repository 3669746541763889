using System;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Closes open Control Panel windows.
    /// </summary>
    public static class ControlPanelUtility
    {
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Posts WM_CLOSE to each top-level Explorer window whose title names the Control Panel.
        /// Titles are matched in English only.
        /// </summary>
        public static void Close()
        {
            foreach (var window in WindowControl.GetAllWindows())
            {
                var className = new StringBuilder(256);
                if (WindowControl.GetClassName(window, className, className.Capacity) == 0 || className.ToString() != "CabinetWClass")
                {
                    continue;
                }

                var title = WindowControl.GetTitle(window) ?? "";
                if (title.StartsWith("Control Panel", StringComparison.OrdinalIgnoreCase) ||
                    title.StartsWith("All Control Panel Items", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Information($"Closing Control Panel window: {title}");
                    PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
