// Stand-in for the WindowsInput package (not served by NuGet here), written for this project:
// only the members that the app calls.

namespace WindowsInput
{
    /// <summary>
    /// Entry point for simulated input; only the keyboard is provided.
    /// </summary>
    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
    }
}
