// Stand-in for the WindowsInput package (not served by NuGet here), written for this project:
// sends real keyboard input through user32 SendInput, only the members that the app calls.

using System;
using System.Runtime.InteropServices;
using WindowsInput.Native;

namespace WindowsInput
{
    /// <summary>
    /// Sends key presses and text to the window that has the keyboard focus.
    /// </summary>
    public class KeyboardSimulator
    {
        private const uint INPUT_KEYBOARD = 1;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const uint KEYEVENTF_UNICODE = 0x0004;

        /// <summary>
        /// Presses the modifier, presses and releases the key, then releases the modifier.
        /// </summary>
        public KeyboardSimulator ModifiedKeyStroke(VirtualKeyCode modifier, VirtualKeyCode key)
        {
            Send(KeyInput(modifier, false), KeyInput(key, false), KeyInput(key, true), KeyInput(modifier, true));
            return this;
        }

        /// <summary>
        /// Types the text as Unicode characters, each pressed and released, whatever the keyboard
        /// layout.
        /// </summary>
        public KeyboardSimulator TextEntry(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return this;
            }

            var inputs = new INPUT[text.Length * 2];
            for (var i = 0; i < text.Length; i++)
            {
                inputs[i * 2] = CharInput(text[i], false);
                inputs[i * 2 + 1] = CharInput(text[i], true);
            }
            Send(inputs);
            return this;
        }

        public KeyboardSimulator KeyPress(VirtualKeyCode key)
        {
            Send(KeyInput(key, false), KeyInput(key, true));
            return this;
        }

        public KeyboardSimulator KeyDown(VirtualKeyCode key)
        {
            Send(KeyInput(key, false));
            return this;
        }

        public KeyboardSimulator KeyUp(VirtualKeyCode key)
        {
            Send(KeyInput(key, true));
            return this;
        }

        private static INPUT KeyInput(VirtualKeyCode key, bool up)
        {
            var flags = up ? KEYEVENTF_KEYUP : 0;
            // The Windows keys sit on the extended part of the keyboard.
            if (key == VirtualKeyCode.LWIN || key == VirtualKeyCode.RWIN)
            {
                flags |= KEYEVENTF_EXTENDEDKEY;
            }
            return new INPUT
            {
                type = INPUT_KEYBOARD,
                u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)key, dwFlags = flags } }
            };
        }

        private static INPUT CharInput(char c, bool up)
        {
            return new INPUT
            {
                type = INPUT_KEYBOARD,
                u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0) } }
            };
        }

        private static void Send(params INPUT[] inputs)
        {
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT
        {
            public uint type;
            public InputUnion u;
        }

        /// <summary>
        /// The mouse member is there only so the union, and so INPUT, has its native size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)]
            public MOUSEINPUT mi;
            [FieldOffset(0)]
            public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    }
}
