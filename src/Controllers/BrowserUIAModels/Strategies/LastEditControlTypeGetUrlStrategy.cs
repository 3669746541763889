/*
 * Returns the last edit control below the browser element in tree order, or null when there is
 * none; with three edit controls, for example, it returns the one at index 2.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class LastEditControlTypeGetUrlStrategy : IGetUrlStrategy
    {
        public AutomationElement GetUrlElement(AutomationElement browserHandle)
        {
            AutomationElementCollection elements = browserHandle.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty,
                    ControlType.Edit));
            if (elements.Count > 0)
            {
                return elements[elements.Count - 1];
            }
            return null;
        }
    }
}
