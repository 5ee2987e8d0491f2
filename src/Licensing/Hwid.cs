/*
 * Derives a per-machine identifier by hashing four hardware serials read through WMI. It falls
 * back to the registry MachineGuid only when all four are empty. Placeholder values from the Junk
 * list count as empty. The result is a lowercase hex SHA-256 string, computed once and cached for
 * the life of the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CalvoNo.Licensing
{
    public static class Hwid
    {
        private static string _cached;

        public static string Get()
        {
            // Later calls return the first result even if the hardware changes meanwhile.
            if (_cached != null) return _cached;
            var parts = new[]
            {
                Wmi("Win32_BaseBoard", "SerialNumber"),
                Wmi("Win32_Processor", "ProcessorId"),
                Wmi("Win32_BIOS", "SerialNumber"),
                Wmi("Win32_ComputerSystemProduct", "UUID")
            };
            // Empty parts stay in place in the join, so a missing serial still shapes the hash,
            // while the fallback replaces the whole array.
            if (parts.All(string.IsNullOrEmpty))
                parts = new[] { MachineGuid() };

            using (var sha = SHA256.Create())
                _cached = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("calvono|" + string.Join("|", parts)))
                    .Select(b => b.ToString("x2")));
            return _cached;
        }

        private static string Wmi(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject o in s.Get())
                    {
                        var v = o[prop]?.ToString()?.Trim();
                        // Placeholders are matched case-insensitively, and the loop then tries the
                        // next instance; any WMI exception makes the result empty.
                        if (!string.IsNullOrEmpty(v) && !Junk.Contains(v.ToLowerInvariant()))
                            return v;
                    }
            }
            catch { }
            return "";
        }

        private static string MachineGuid()
        {
            try
            {
                // Reads the 64-bit registry view, so a 32-bit process still reaches the real key.
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { return ""; }
        }

        private static readonly string[] Junk = { "to be filled by o.e.m.", "default string", "none",
            "not applicable", "system serial number", "00000000-0000-0000-0000-000000000000",
            "ffffffff-ffff-ffff-ffff-ffffffffffff", "0", "n/a" };
    }
}
