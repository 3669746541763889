// Stand-in for the WindowsInput package (not served by NuGet here), written for this project:
// only the keys that the block strategies press, at their Windows virtual-key codes.

namespace WindowsInput.Native
{
    /// <summary>
    /// Windows virtual-key codes used by the block strategies.
    /// </summary>
    public enum VirtualKeyCode : ushort
    {
        RETURN = 0x0D,
        SHIFT = 0x10,
        CONTROL = 0x11,
        MENU = 0x12,
        ESCAPE = 0x1B,
        VK_A = 0x41,
        VK_L = 0x4C,
        LWIN = 0x5B,
        RWIN = 0x5C
    }
}
