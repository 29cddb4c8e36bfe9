/*
 * Derives a machine id from the SMBIOS system UUID and the baseboard serial read through WMI. When
 * both are blank or placeholders it falls back to the Windows MachineGuid, or failing that the
 * computer name. The chosen values are tagged, upper-cased, prefixed with a fixed string and
 * hashed with SHA-256. Any change to this recipe changes the id, so existing tokens would read
 * "different PC".
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FrameLift.Licensing
{
    // Same formula as ColorTuner: a mismatched id makes a token read "different PC".
    public static class MachineId
    {
        public static string Compute()
        {
            var uuid = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            var board = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

            var material = "";
            if (!IsJunk(uuid)) material += "u:" + uuid.Trim();
            // With both values valid the material is "u:X|b:Y"; with only the board valid it
            // starts with "|b:".
            if (!IsJunk(board)) material += "|b:" + board.Trim();

            if (material.Length == 0)
                material = "g:" + WindowsGuid();

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("colortuner-v1|" + material.ToUpperInvariant()));
                // The first 16 hash bytes become 32 lowercase hex characters.
                return string.Concat(hash.Take(16).Select(b => b.ToString("x2")));
            }
        }

        static bool IsJunk(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            var t = s.Trim().ToUpperInvariant();
            // Values made only of zeros, F, dashes and spaces, such as an all-F UUID, count as
            // junk.
            if (t.Trim('0', 'F', '-', ' ').Length == 0) return true;
            var junk = new[] { "O.E.M", "DEFAULT STRING", "NONE", "NOT APPLICABLE", "SYSTEM SERIAL", "TO BE FILLED", "BASE BOARD SERIAL", "123456789" };
            return junk.Any(j => t.Contains(j));
        }

        static string Wmi(string query, string field)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(query))
                    foreach (System.Management.ManagementObject mo in searcher.Get())
                        using (mo)
                        {
                            var v = mo[field]?.ToString();
                            // The first non-blank value across all returned instances wins.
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
                // The 64-bit view makes a 32-bit process read the real MachineGuid rather than the
                // redirected WOW6432Node copy.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return sub?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
            }
            catch { return Environment.MachineName; }
        }
    }
}
