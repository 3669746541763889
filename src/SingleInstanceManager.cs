/*
 * Starts the application only when it is the sole process with the name it looks up in the current
 * Windows session; otherwise it may show a notice.
 */
using System.Diagnostics;
using System.Linq;
using FenreNix.Utilities;
using FenreNix.Views;

namespace FenreNix
{
    public static class SingleInstanceManager
    {
        public static void Run()
        {
            // Check if other instances of this process are open 
            var currentSessionId = Process.GetCurrentProcess().SessionId;
            var processes = Process.GetProcessesByName("LanriNex")
                .Where(it => it.SessionId == currentSessionId).ToArray();
            // The count includes this process: 1 runs the app with the keyboard hook set up before
            // and released after app.Run returns, 2 shows the notice if the setting allows, and 3
            // or more exit silently.
            if (processes.Length == 1)
            {
                KeyboardHookUtility.Initialize();
                var app = new App();
                app.Run();
                KeyboardHookUtility.Dispose();
            } else if (processes.Length == 2 && Properties.Settings.Default.ShowPopupFreedomRunning) {
                new FreedomAlreadyRunning().ShowDialog();
            }
        }
    }
}
