/*
 * Reports whether Windows' FIPS algorithm policy is on by reading the Enabled value under the LSA
 * FIPSAlgorithmPolicy key; a missing key or value, or any read error (logged), gives false.
 */
using System;
using Serilog;
using Microsoft.Win32;

namespace FenreNix
{
    class FipsChecker
    {
        public static bool FipsEnabled()
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"System\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy");

                if (key != null)
                {
                    var val = key.GetValue("Enabled");
                    if (val != null)
                        return Convert.ToBoolean(val);
                }
            }
            catch (Exception e) 
            {
                Log.Information(e, "Exception when reading fips");
            }
            return false;
        }
    }
}
