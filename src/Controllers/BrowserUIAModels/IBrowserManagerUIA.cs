/*
 * Declares one parameterless HandleAllWindows operation with no return value.
 */
namespace FenreNix.Controllers.BrowserUIAModels
{
    public interface IBrowserManagerUIA
    {
        void HandleAllWindows();

    }
}
