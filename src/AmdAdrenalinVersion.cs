using System;
using Microsoft.Win32;

namespace EvraTro
{
    /// <summary>The installed AMD Software (Adrenalin Edition) version, shown for reference only.</summary>
    internal static class AmdAdrenalinVersion
    {
        private const string AmdSoftwareKeyPath = @"SOFTWARE\AMD\CN";
        private const string VersionValueName = "RadeonSoftwareVersion";

        /// <summary>
        /// Returns false when the key or value is missing, not a string, blank after trimming, or
        /// the registry read throws. source is set only on success.
        /// </summary>
        public static bool TryGetAdrenalinVersion(out string displayVersion, out string source)
        {
            displayVersion = null;
            source = null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AmdSoftwareKeyPath))
                {
                    // A missing key or a non-string value ends as null here rather than throwing.
                    displayVersion = (key?.GetValue(VersionValueName) as string)?.Trim();
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (string.IsNullOrEmpty(displayVersion))
                return false;
            source = @"HKLM\" + AmdSoftwareKeyPath + @"\" + VersionValueName;
            return true;
        }
    }
}
