/*
 * Blocks by focusing the address bar and simulating keys: Ctrl+L, then Ctrl+A, then typing the
 * blocked-page URL, then Enter. Short pauses separate the steps. A null element does nothing, and
 * any failure is only logged, so keys already sent stay sent.
 */
using Serilog;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using WindowsInput.Native;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class ControlLBlockStrategy : IBlockStrategy
    {
        public void Block(AutomationElement urlHandle)
        {
            if (urlHandle == null)
            {
                return;
            }
            try
            {
                urlHandle.SetFocus();

                // The pauses total 300 ms, split as 100, 100, 50 and 50 ms between the five
                // actions.
                Thread.Sleep(100);
                InputSimulatorWrapper.Instance.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_L);

                Thread.Sleep(100);
                InputSimulatorWrapper.Instance.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_A);

                Thread.Sleep(50);
                InputSimulatorWrapper.Instance.Keyboard.TextEntry(Common.BlockedSiteUrl);

                Thread.Sleep(50);
                InputSimulatorWrapper.Instance.Keyboard.KeyPress(VirtualKeyCode.RETURN);
            }
            catch (Exception ex)
            {


                Serilog.Log.Error(ex, "Exception when blocking");
            }
        }
    }
}
