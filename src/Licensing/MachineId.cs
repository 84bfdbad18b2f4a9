/*
 * Derives a hardware fingerprint from the WMI system-product UUID and baseboard serial, skipping
 * placeholder values, and falls back to the registry MachineGuid when neither is usable. The
 * joined text is upper-cased, given a fixed prefix and hashed with SHA-256, and the first 16 bytes
 * become 32 lower-case hex characters.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DeadCenter.Licensing
{
    public static class MachineId
    {
        public static string Compute()
        {
            string uuid = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string board = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

            string useful = "";
            if (!IsJunk(uuid)) useful += "u:" + uuid.Trim();
            if (!IsJunk(board)) useful += "|b:" + board.Trim();

            if (useful.Length == 0)
                useful = "g:" + WindowsGuid();

            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("colortuner-v1|" + useful.ToUpperInvariant())).Take(16).Select(b => b.ToString("x2")));
        }

        static bool IsJunk(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string t = s.Trim().ToUpperInvariant();
            // Values made only of zeros, F, dashes and spaces, such as
            // 00000000-0000-0000-0000-000000000000, count as placeholders.
            if (t.Trim('0', 'F', '-', ' ').Length == 0) return true;       // all zeros / FFs
            // This is a substring match, so any value containing one of these, e.g. "TO BE FILLED
            // BY O.E.M.", is rejected.
            return new[] { "O.E.M", "DEFAULT STRING", "NONE", "NOT APPLICABLE", "SYSTEM SERIAL", "TO BE FILLED", "BASE BOARD SERIAL", "123456789" }
                .Any(j => t.Contains(j));
        }

        /// <summary>
        /// Returns the first non-blank value among the results, or null when the query fails or
        /// finds none.
        /// </summary>
        static string Wmi(string query, string field)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            var v = o[field]?.ToString();
                            if (!string.IsNullOrWhiteSpace(v)) return v;
                        }
            }
            catch { }
            return null;
        }

        static string WindowsGuid()
        {
            try
            {
                // The 64-bit view reads the same key even from a 32-bit process; a missing key or
                // value falls back to the machine name.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
            }
            catch { return Environment.MachineName; }
        }
    }
}
