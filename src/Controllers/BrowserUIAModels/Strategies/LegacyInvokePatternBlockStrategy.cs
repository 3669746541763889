/*
 * Blocks within one call, with no event handler. It invokes the address bar, selects all with
 * Ctrl+A, types the blocked-page URL, waits 250 ms, focuses the element again and presses Enter
 * down. Each step is logged only while UIA debugging is on, and this logger never turns that
 * setting off.
 */
using System.Threading;
using System.Windows.Automation;
using WindowsInput.Native;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class LegacyInvokePatternBlockStrategy : IBlockStrategy
    {
        public void Block(AutomationElement urlHandle)
        {
            // An element with no automation patterns is skipped before any input is sent.
            if (urlHandle.GetSupportedPatterns().Length < 1)
            {
                LogDebugUIA("No Patterns available");
                return;
            }
            if (urlHandle.TryGetCurrentPattern(InvokePattern.Pattern, out object invokePatternObj))
            {
                LogDebugUIA("Got Invoke Pattern");
                var invokePattern = (InvokePattern)invokePatternObj;
                invokePattern.Invoke();

                LogDebugUIA("Set url value");
                InputSimulatorWrapper.Instance.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_A);
                InputSimulatorWrapper.Instance.Keyboard.TextEntry(Common.BlockedSiteUrl);

                LogDebugUIA("Sleeping");
                // The 250 ms wait falls between typing the URL and refocusing the element for
                // Enter.
                Thread.Sleep(250);

                LogDebugUIA("Focusing");
                urlHandle.SetFocus();

                LogDebugUIA("Sending enter key");
                InputSimulatorWrapper.Instance.Keyboard.KeyDown((VirtualKeyCode.RETURN));
                LogDebugUIA("Sent enter key");
            }
            else
            {
                LogDebugUIA("Cannot get invoke pattern");
            }
            
        }

        private static void LogDebugUIA(string message)
        {
            if (Properties.Settings.Default.DebuggingUIA)
            {
                Serilog.Log.Information("[LegacyInvokePatternBlockStrategy] - " + message);
            }
        }
    }
}
