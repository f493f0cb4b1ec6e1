using System;
using Microsoft.Win32;

namespace EvraTro
{
    /// <summary>
    /// The AMD display driver version that Device Manager shows (DriverVersion under the display
    /// class key), and a numeric comparison of dotted versions.
    /// </summary>
    internal static class AmdGpuDriverVersion
    {
        private const string DisplayClassKeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public static bool TryGetAmdDisplayDriverVersion(out string version, out string source, out string registryPath)
        {
            version = null;
            source = null;
            registryPath = null;
            using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(DisplayClassKeyPath))
            {
                if (classKey == null)
                    return false;
                foreach (string name in classKey.GetSubKeyNames())
                {
                    // Adapter entries are numbered 0000, 0001, ...; "Properties" is not one.
                    int index;
                    if (name.Length != 4 || !int.TryParse(name, out index))
                        continue;
                    try
                    {
                        using (RegistryKey adapter = classKey.OpenSubKey(name))
                        {
                            string description = adapter?.GetValue("DriverDesc") as string ?? string.Empty;
                            string provider = adapter?.GetValue("ProviderName") as string ?? string.Empty;
                            string deviceId = adapter?.GetValue("MatchingDeviceId") as string ?? string.Empty;
                            string driverVersion = adapter?.GetValue("DriverVersion") as string;
                            bool isAmd = deviceId.IndexOf("VEN_1002", StringComparison.OrdinalIgnoreCase) >= 0
                                || provider.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0
                                || provider.IndexOf("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) >= 0
                                || description.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (!isAmd || string.IsNullOrWhiteSpace(driverVersion))
                                continue;
                            version = driverVersion.Trim();
                            source = description;
                            registryPath = @"HKLM\" + DisplayClassKeyPath + @"\" + name;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // An entry that cannot be read is skipped.
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers; missing parts count as 0. A version
        /// with a part that is not a number never meets the requirement.
        /// </summary>
        public static bool IsVersionGreaterOrEqual(string version, string required)
        {
            string[] a = (version ?? string.Empty).Trim().Split('.');
            string[] b = (required ?? string.Empty).Trim().Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                long x = 0;
                long y = 0;
                if ((i < a.Length && !long.TryParse(a[i], out x)) || (i < b.Length && !long.TryParse(b[i], out y)))
                    return false;
                if (x != y)
                    return x > y;
            }
            return true;
        }
    }
}
