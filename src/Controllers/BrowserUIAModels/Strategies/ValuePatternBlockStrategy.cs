/*
 * Writes the blocked-page URL through ValuePattern, then waits for the text-changed event to press
 * Enter. The handler registered on the bar is removed in OnTextChanged. The handler field also
 * acts as a busy flag, so Block does nothing while a block is pending.
 */
using System;
using System.Windows.Automation;
using WindowsInput.Native;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class ValuePatternBlockStrategy : IBlockStrategy
    {
        /// <summary>
        /// Set from registration until OnTextChanged or an exception clears it.
        /// </summary>
        private AutomationEventHandler automationEventHandler;

        public void Block(AutomationElement urlHandle)
        {
            try
            {
                // Block needs a non-null element, no pending handler and ValuePattern support, and
                // otherwise returns silently.
                if (urlHandle != null && automationEventHandler == null && urlHandle.TryGetCurrentPattern(ValuePattern.Pattern,
                    out object valuePatternObj))
                {
                    Automation.AddAutomationEventHandler(TextPattern.TextChangedEvent,
                        urlHandle, TreeScope.Element, automationEventHandler = new AutomationEventHandler(OnTextChanged));

                    var valuePattern = valuePatternObj as ValuePattern;
                    // When the bar already holds the blocked URL, nothing is written and
                    // OnTextChanged is called directly with null args, so Enter is still pressed
                    // and the handler removed.
                    if (valuePattern.Current.Value != Common.BlockedSiteUrl)
                    {
                        valuePattern.SetValue(Common.BlockedSiteUrl);
                    }
                    else
                    {
                        OnTextChanged(urlHandle, null);
                    }
                }
            }
            catch (Exception ex)
            {

                Serilog.Log.Error(ex, "Exception when blocking");
                // On failure the handler is removed and the field cleared, so a later Block call
                // can register again.
                if (urlHandle != null && automationEventHandler != null)
                {
                    Automation.RemoveAutomationEventHandler(TextPattern.TextChangedEvent,
                        urlHandle, automationEventHandler);
                    automationEventHandler = null;
                }
            }
        }

        private void OnTextChanged(object src, AutomationEventArgs e)
        {
            if (src is not AutomationElement urlHandle)
            {
                return;
            }
            if (urlHandle != null && automationEventHandler != null)
            {
                urlHandle.SetFocus();

                // Held modifier and Windows keys are released, so the Enter that follows arrives
                // without modifiers.
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.SHIFT);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.CONTROL);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.MENU);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.ESCAPE);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.LWIN);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.RWIN);
                InputSimulatorWrapper.Instance.Keyboard.KeyPress(VirtualKeyCode.RETURN);

                Automation.RemoveAutomationEventHandler(TextPattern.TextChangedEvent,
                     urlHandle, automationEventHandler);

                automationEventHandler = null;
            }
        }
    }
}
