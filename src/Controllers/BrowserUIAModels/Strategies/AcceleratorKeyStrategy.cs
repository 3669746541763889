/*
 * Returns the first element anywhere below the browser element whose accelerator-key property
 * equals the configured string, or null when none matches.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class AcceleratorKeyStrategy : IGetUrlStrategy
    {
        public string AcceleratorKey { get; }

        public AcceleratorKeyStrategy(string acceleratorKey)
        {
            AcceleratorKey = acceleratorKey;
        }

        /// <inheritdoc/>
        public AutomationElement GetUrlElement(AutomationElement browserHandle)
        {
            return browserHandle.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AcceleratorKeyProperty,
                    AcceleratorKey)
                );
        }
    }
}
