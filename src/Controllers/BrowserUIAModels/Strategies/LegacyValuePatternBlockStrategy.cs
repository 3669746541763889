/*
 * Writes the blocked-page URL into the address bar through ValuePattern, waits 250 ms, focuses the
 * element and presses Enter down, all within one call. Each step is logged only while UIA
 * debugging is on.
 */
using System.Threading;
using System.Windows.Automation;
using WindowsInput.Native;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class LegacyValuePatternBlockStrategy : IBlockStrategy
    {
        public void Block(AutomationElement urlHandle)
        {
            if (urlHandle.GetSupportedPatterns().Length < 1)
            {
                LogDebugUIA("No Patterns available");
                return;
            }
            if (urlHandle.TryGetCurrentPattern(ValuePattern.Pattern, out object valuePatternObj))
            {
                LogDebugUIA("Got Value Pattern");
                var valuePattern = valuePatternObj as ValuePattern;

                LogDebugUIA("Set url value");
                // The value is written through UI Automation rather than typed, so no keystrokes
                // reach the bar before Enter.
                valuePattern.SetValue(Common.BlockedSiteUrl);

                LogDebugUIA("Sleeping");
                Thread.Sleep(250);

                LogDebugUIA("Focusing");
                urlHandle.SetFocus();

                LogDebugUIA("Sending enter key");
                InputSimulatorWrapper.Instance.Keyboard.KeyDown((VirtualKeyCode.RETURN));
                LogDebugUIA("Sent enter key");
            }
            else
            {
                LogDebugUIA("Cannot get value pattern");
            }

        }

        private static void LogDebugUIA(string message)
        {
            if (Properties.Settings.Default.DebuggingUIA)
            {
                Serilog.Log.Information("[LegacyValuePatternBlockStrategy] - " + message);
            }
        }
    }
}
