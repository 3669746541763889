/*
 * Picks the edit control at a fixed zero-based position among all edit controls below the browser
 * element, in tree order. For example, with three edit controls, index 1 gives the second one and
 * index 3 gives null.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class EditControlTypeGetUrlStrategy : IGetUrlStrategy
    {
        public int EditControlTypeIndex { get; }

        public EditControlTypeGetUrlStrategy(int editControlTypeIndex)
        {
            EditControlTypeIndex = editControlTypeIndex;
        }

        public AutomationElement GetUrlElement(AutomationElement browserHandle)
        {
            AutomationElementCollection elements = browserHandle.FindAll(TreeScope.Descendants, 
                new PropertyCondition(AutomationElement.ControlTypeProperty, 
                    ControlType.Edit));
            if (elements.Count > EditControlTypeIndex)
            {
                return elements[EditControlTypeIndex];
            }
            return null;
        }
    }
}
