/*
 * Contract with a single Block operation taking a UI Automation element.
 */
using System.Windows.Automation;

namespace FenreNix.Controllers.BrowserUIAModels
{
    public interface IBlockStrategy
    {
        void Block(AutomationElement urlHandle);
    }
}
