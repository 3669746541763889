/*
 * Runs one WMI query against Win32_ComputerSystem and builds a display name from the first row
 * whose maker or model is not blank. Every fallback path ends in the machine name: no rows, only
 * blank rows, or any exception. Callers therefore always get a non-empty string.
 */
using System;
using System.Linq;
using System.Management;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// WMI lookups about this device.
    /// </summary>
    public static class ManagementHelper
    {
        /// <summary>
        /// Maker and model from Win32_ComputerSystem (e.g. "LENOVO 20XW"); the machine name when
        /// WMI fails or reports neither.
        /// </summary>
        public static string GetDeviceOemName()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject system in results)
                    {
                        // Each row is disposed as it is visited, including the one whose name is
                        // returned.
                        using (system)
                        {
                            // Blank or missing fields are dropped before joining, so a lone model
                            // gives just the model with no stray space. For example, " Dell Inc. "
                            // and null give "Dell Inc.".
                            var parts = new[] { system["Manufacturer"] as string, system["Model"] as string }
                                .Where(it => !string.IsNullOrWhiteSpace(it))
                                .Select(it => it.Trim());
                            var name = string.Join(" ", parts);
                            if (name.Length > 0)
                            {
                                return name;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This is only a warning because the machine name returned below is still a usable
                // result.
                Log.Warning(e, "Could not read the device maker and model");
            }
            return Environment.MachineName;
        }
    }
}
