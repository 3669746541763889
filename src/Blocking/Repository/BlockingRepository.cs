/*
 * Lists running processes as name-and-path entries through Process.GetProcesses; the factory uses
 * it when the UWP API is unavailable.
 */
using FenreNix.Models;
using FenreNix.Utilities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace FenreNix.Blocking.Repository
{
    public class BlockingRepository : IBlockingRepository
    {
        public Task<List<WindowsApplicationDisplay>> GetProcesses()
        {
            var processes = new List<WindowsApplicationDisplay>();

            foreach (Process process in Process.GetProcesses())
            {
                // Names caught by the hidden list or the suffix check are dropped before any path
                // lookup.
                if (WinApplications.HiddenApps.Contains(process.ProcessName) || WinApplications.NameContainsHiddenSuffix(process.ProcessName))
                {
                    continue;
                }

                try
                {
                    // A process whose path lookup throws is left out silently instead of failing
                    // the whole list.
                    var filename = ProcessUtility.GetProcessPath(process);
                    processes.Add(new WindowsApplicationDisplay { Name = process.ProcessName, Path = filename });
                }
                catch
                {

                }
            }

            // The work is synchronous; FromResult only fits it to the interface's Task signature.
            return Task.FromResult(processes);
        }
    }
}
