/*
 * Blocks in two steps joined by a text-changed event. Block registers a handler on the address
 * bar, invokes it, selects all with Ctrl+A and types the blocked-page URL. The text change this
 * causes runs OnTextChanged, which focuses the bar, releases held keys, presses Enter and removes
 * the handler.
 */
using System;
using System.Windows.Automation;
using WindowsInput;
using WindowsInput.Native;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class InvokePatternBlockStrategy : IBlockStrategy
    {
        /// <summary>
        /// Stays set from registration until the text-changed event or an exception clears it, and
        /// while it is set, Block does nothing.
        /// </summary>
        private AutomationEventHandler automationEventHandler;

        public void Block(AutomationElement urlHandle)
        {
            try
            {
                // Block needs a non-null element, no pending handler and InvokePattern support,
                // and otherwise returns without sending input.
                if (urlHandle != null && automationEventHandler == null && urlHandle.TryGetCurrentPattern(InvokePattern.Pattern,
                    out object invokePatternObj))
                {
                    // The handler is registered before any text is typed, so the change caused by
                    // typing is caught.
                    Automation.AddAutomationEventHandler(TextPattern.TextChangedEvent,
                        urlHandle, TreeScope.Element, automationEventHandler = new AutomationEventHandler(OnTextChanged));

                    var invokePattern = (InvokePattern)invokePatternObj;
                    invokePattern.Invoke();

                    InputSimulatorWrapper.Instance.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_A);

                    InputSimulatorWrapper.Instance.Keyboard.TextEntry(Common.BlockedSiteUrl);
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
            // A null sender or one that is not an automation element is ignored.
            if (src is not AutomationElement urlHandle)
            {
                return;
            }
            if (urlHandle != null && automationEventHandler != null)
            {
                urlHandle.SetFocus();

                // Releasing these keys, including the Ctrl held for Ctrl+A, lets Enter arrive
                // without modifiers.
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.SHIFT);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.CONTROL);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.MENU);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.ESCAPE);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.LWIN);
                InputSimulatorWrapper.Instance.Keyboard.KeyUp(VirtualKeyCode.RWIN);
                InputSimulatorWrapper.Instance.Keyboard.KeyPress(VirtualKeyCode.RETURN);

                // Removing the handler and clearing the field ends this block and lets the next
                // Block call start a new one.
                Automation.RemoveAutomationEventHandler(TextPattern.TextChangedEvent,
                    urlHandle, automationEventHandler);

                automationEventHandler = null;
            }
        }
    }
}
