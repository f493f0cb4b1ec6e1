using System.Text.RegularExpressions;

namespace EvraTro
{
    /// <summary>
    /// One supported GPU series from a "GPU_SERIES=Name;;NameRegex;;DeviceIdRegex" line or the
    /// built-in preset.
    /// </summary>
    internal sealed class GpuSeriesRule
    {
        public string Name { get; set; }

        public Regex NamePattern { get; set; }

        /// <summary>Null means the series has no device-id check.</summary>
        public Regex DeviceIdPattern { get; set; }

        public bool MatchesName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && NamePattern.IsMatch(name);
        }

        public bool MatchesDeviceId(string deviceId)
        {
            return !string.IsNullOrWhiteSpace(deviceId) && DeviceIdPattern != null && DeviceIdPattern.IsMatch(deviceId);
        }
    }
}
