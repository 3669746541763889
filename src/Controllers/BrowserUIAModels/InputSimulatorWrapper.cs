/*
 * Holds one shared InputSimulator; the private constructor keeps the class from being
 * instantiated.
 */
using WindowsInput;

namespace FenreNix.Controllers.BrowserUIAModels
{
    public sealed class InputSimulatorWrapper
    {
        public static InputSimulator Instance { get; } = new InputSimulator();

        private InputSimulatorWrapper()
        {
        }
    }
}
