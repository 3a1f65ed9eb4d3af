using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WaBridge
{
    /// <summary>
    /// A stable machine identity, derived from the Windows MachineGuid.
    ///
    /// MachineGuid comes from the 64-bit registry hive on purpose. Under WOW64 a 32-bit
    /// process reads Wow6432Node by default, where the value may be missing, so a 32-bit
    /// client could otherwise see a different identity for the same machine.
    /// </summary>
    internal static class MachineId
    {
        /// <summary>'Source' is 'machineguid', or 'none' when no machine identity was found.</summary>
        public static string Source = "none";
        public const string Product = "wa-bridge";

        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (hive == null) return null;
                    using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (key == null) return null;
                        string guid = key.GetValue("MachineGuid") as string;
                        if (string.IsNullOrEmpty(guid)) return null;
                        // Trimmed and lowercased so spacing or case in the stored value doesn't
                        // change the identity.
                        return guid.Trim().ToLowerInvariant();
                    }
                }
            }
            catch
            {
                // Any registry failure, such as denied access, counts as no identity rather than
                // an error.
                return null;
            }
        }

        /// <summary>16 hex digits as 'a1b2-c3d4-e5f6-7788', or null if there is no machine identity to derive it from.</summary>
        public static string Compute()
        {
            string host = ReadMachineGuid();
            if (host == null)
            {
                // Reset so a failed call after a successful one doesn't keep reporting
                // 'machineguid'.
                Source = "none";
                return null;
            }
            Source = "machineguid";

            using (SHA256 sha = SHA256.Create())
            {
                // The product prefix, as in 'wa-bridge|<guid>', means the result doesn't expose
                // the MachineGuid itself.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Product + "|" + host));
                // The 32-byte digest becomes 64 uppercase hex characters. Only the first 16 are
                // used.
                string hex = BitConverter.ToString(digest).Replace("-", "");
                // first 64 bits, split 4-4-4-4
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }
    }
}
