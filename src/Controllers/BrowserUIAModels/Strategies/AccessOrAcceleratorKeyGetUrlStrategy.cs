/*
 * Returns the first element anywhere below the browser element whose access key or accelerator key
 * equals the configured string, or null when neither matches.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class AccessOrAcceleratorKeyGetUrlStrategy : IGetUrlStrategy
    {
        public string Key { get; }

        public AccessOrAcceleratorKeyGetUrlStrategy(string key)
        {
            this.Key = key;
        }

        public AutomationElement GetUrlElement(AutomationElement browserHandle)
        {
            // Both properties are tested in one search, so whichever matching element comes first
            // in the tree wins.
            var keyCon = new OrCondition(
                new PropertyCondition(AutomationElement.AccessKeyProperty,
                    Key),
                new PropertyCondition(AutomationElement.AcceleratorKeyProperty,
                    Key)
                );
            return browserHandle.FindFirst(TreeScope.Descendants, keyCon);
        }
    }
}
