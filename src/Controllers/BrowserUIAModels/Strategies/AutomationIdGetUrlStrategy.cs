/*
 * Returns the first element anywhere below the browser element whose automation id equals the
 * configured string, or null when none matches.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class AutomationIdGetUrlStrategy : IGetUrlStrategy
    {
        public string AutomationId { get; }

        public AutomationIdGetUrlStrategy(string automationId)
        {
            this.AutomationId = automationId;
        }

        public AutomationElement GetUrlElement(AutomationElement browserHandle)
        {
            return browserHandle.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AutomationIdProperty,
                    AutomationId)
                );
        }
    }
}
