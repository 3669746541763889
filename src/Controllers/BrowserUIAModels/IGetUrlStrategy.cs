/*
 * Contract that, given a browser's UI Automation element, returns another element chosen from it.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels
{
    public interface IGetUrlStrategy
    {
        AutomationElement GetUrlElement(AutomationElement browserHandle);
    }
}
