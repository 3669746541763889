/*
 * Returns the first element anywhere below the browser element whose access-key property equals
 * the configured string, or null when none matches.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels.Strategies
{
    public class AccessKeyGetUrlStrategy : IGetUrlStrategy
    {
        public string AccessKey { get; }

        public AccessKeyGetUrlStrategy(string accessKey)
        {
            this.AccessKey = accessKey;
        }

        public AutomationElement GetUrlElement(AutomationElement browserHandle)
        {
            return browserHandle.FindFirst(TreeScope.Descendants, 
                new PropertyCondition(AutomationElement.AccessKeyProperty, 
                    AccessKey)
                );
        }
    }
}
