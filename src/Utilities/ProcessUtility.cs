using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Reads the full executable path of a process.
    /// </summary>
    public static class ProcessUtility
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// The main module's path, or the limited-information path when the module cannot be read
        /// (e.g. an elevated process). Throws when the process has exited.
        /// </summary>
        public static string GetProcessPath(Process process)
        {
            try
            {
                var path = process.MainModule?.FileName;
                if (path != null)
                {
                    return path;
                }
            }
            catch (Win32Exception)
            {
                // Access denied; the limited query below needs fewer rights.
            }
            return GetProcessPathAsLimitedInfo(process.Id);
        }

        /// <summary>
        /// The path from QueryFullProcessImageName, or null when the process cannot be opened or
        /// its path read.
        /// </summary>
        public static string GetProcessPathAsLimitedInfo(int pid)
        {
            using (var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid))
            {
                if (handle.IsInvalid)
                {
                    return null;
                }

                var buffer = new StringBuilder(1024);
                var size = buffer.Capacity;
                return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        private static extern bool QueryFullProcessImageName(SafeProcessHandle hProcess, uint dwFlags, StringBuilder lpExeName, ref int lpdwSize);
    }
}
