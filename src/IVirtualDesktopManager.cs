/*
 * Imports the Windows shell's IVirtualDesktopManager COM interface by IID, asking whether a window
 * is on the current desktop.
 */
using System;
using System.Runtime.InteropServices;

namespace FenreNix
{
    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IVirtualDesktopManager
    {
        bool IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow);
    }
}
