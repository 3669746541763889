using System;
using System.Linq;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenreNix.Models;
using System.Threading.Tasks;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using FenreNix.Utilities;

namespace FenreNix.Blocking.Repository
{
    /// <summary>
    /// Lists both desktop and packaged processes for the picker, with names and logos for store
    /// apps.
    /// </summary>
    public class BlockingRepositoryUwp : IBlockingRepository
    {
        public async Task<List<WindowsApplicationDisplay>> GetProcesses()
        {
            var windowsApplicationDisplays = new List<WindowsApplicationDisplay>();

            foreach (var processDiagnosticInfo in global::Windows.System.Diagnostics.ProcessDiagnosticInfo.GetForProcesses())
            {
                string filename = processDiagnosticInfo.ExecutableFileName;
                // Any case of ".exe" counts, so ".EXE" names also go through the hidden-app filter.
                bool isExe = filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                bool isUwpApp = processDiagnosticInfo.IsPackaged;
                if (isExe && !isUwpApp)
                {
                    // Removes the four characters of ".exe", for example "notepad.exe" becomes
                    // "notepad".
                    var filenameWithoutExtension = filename.Substring(0, filename.Length - 4);
                    if (WinApplications.HiddenApps.Contains(filenameWithoutExtension) || WinApplications.NameContainsHiddenSuffix(filenameWithoutExtension))
                    {
                        // We don't want to add these to the Freedom blocking list
                        continue;
                    }
                }

                if (filename == "StartMenuExperienceHost.exe")
                {
                    // For some reason, the start menu application is added always.
                    // We don't know how to prevent this, so for now, just skip it.
                    continue;
                }

                var windowsApplication = new WindowsApplicationDisplay();
                if (isUwpApp)
                {
                    var diagnosticInfo = processDiagnosticInfo.GetAppDiagnosticInfos()?.FirstOrDefault();
                    // Packaged processes with no app info are dropped from the list.
                    if (diagnosticInfo == null)
                    {
                        continue;
                    }

                    windowsApplication.AppUserModelId = diagnosticInfo.AppInfo.AppUserModelId;

                    // Awaited once per process, so many store apps make the listing slower.
                    windowsApplication.Icon = await GetLogoAsync(diagnosticInfo);
                    windowsApplication.Name = diagnosticInfo.AppInfo.DisplayInfo.DisplayName;
                }
                else
                {
                    // If the lookup fails the process is skipped, as it has no name or path.
                    try
                    {
                        var process = Process.GetProcessById((int)processDiagnosticInfo.ProcessId);

                        // Get the path
                        windowsApplication.Path = ProcessUtility.GetProcessPath(process);
                        windowsApplication.Name = process.ProcessName;
                    }
                    catch
                    {
                        continue;
                    }
                }

                // A packaged app with several processes is added once per process.
                windowsApplicationDisplays.Add(windowsApplication);
            }

            return windowsApplicationDisplays;
        }

        private static async Task<ImageSource> GetLogoAsync(global::Windows.System.AppDiagnosticInfo app)
        {
            // This safely fails if the application's logo is not available in the requested scale,
            // is offline, or is somehow otherwise unavailable
            try
            {
                // Asks for a 1x1 size, so the package supplies its smallest logo.
                var logoReference = app.AppInfo.Package.GetLogoAsRandomAccessStreamReference(new global::Windows.Foundation.Size(1, 1));
                var result = new BitmapImage();
                using (var stream = await logoReference.OpenReadAsync())
                {
                    using (var managedStream = stream.AsStream())
                    {
                        result.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the stream can be
                        // disposed right after.
                        result.CacheOption = BitmapCacheOption.OnLoad;
                        result.StreamSource = managedStream;
                        result.EndInit();
                        result.Freeze(); // workaround for wrong values being produced when metadata is handed between threads
                    }
                }

                return result;
            }
            catch
            {
                // Returns null, and the entry is shown without an icon.
                return default;
            }
        }
    }
}
