using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace EvraTro;

/// <summary>
/// Detects whether an AMD Radeon GPU from a supported series is present on the machine.
///
/// Implementation: enumerates display-class devices through the SetupDi APIs and, if that fails,
/// calls user32!EnumDisplayDevices, extracting the hardware vendor (VEN_xxxx), device ID (DEV_xxxx)
/// and marketing name of each display adapter.
/// </summary>
internal static class GpuDetector
{
    /// <summary>
    /// DISPLAY_DEVICE structure (used by EnumDisplayDevices).
    /// Size is 840 bytes with Unicode marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DISPLAY_DEVICE
    {
        /// <summary>Sizeof structure.</summary>
        public int cb;

        /// <summary>Device name, e.g. \\.\DISPLAY1.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;

        /// <summary>Device marketing name used as the adapter description.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;

        /// <summary>Device state flags.</summary>
        public uint StateFlags;

        /// <summary>Hardware ID: VEN_xxxx&amp;DEV_xxxx&amp;SUBSYS_xxxx&amp;CC_xxxxxx.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;

        /// <summary>Registry key path of the driver instance.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    // SetupDi* enumerates the Device Manager entries of the display device class.
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint SPDRP_DEVICEDESC = 0x00000000;
    private const uint SPDRP_HARDWAREID = 0x00000001;
    private const uint SPDRP_FRIENDLYNAME = 0x0000000C;

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        IntPtr DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        uint Property,
        out uint PropertyRegDataType,
        IntPtr PropertyBuffer,
        uint PropertyBufferSize,
        out uint RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

    /// <summary>Matches the AMD PCI vendor ID (VEN_1002) in a hardware ID.</summary>
    private static readonly Regex PciVenAmd = new Regex(@"\bVEN_1002\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Enumerates display adapters on the system and returns true if an AMD adapter matches a supported series.
    /// </summary>
    /// <param name="series">Collection of supported GPU series rules.</param>
    /// <param name="gpuInfo">Out parameter containing the matched adapter name, or the list of adapters seen when none matched.</param>
    /// <param name="foundAmdAdapter">Outputs whether an AMD GPU was found at all (regardless of series match).</param>
    /// <param name="matchedSeries">Out parameter containing the matched name, if any.</param>
    /// <returns>True if a supported AMD GPU is detected.</returns>
    public static bool TryDetectSupported(IReadOnlyList<GpuSeriesRule> series, out string gpuInfo, out bool foundAmdAdapter, out string? matchedSeries)
    {
        gpuInfo = string.Empty;
        foundAmdAdapter = false;
        matchedSeries = null;
        // A null series list means nothing can match, and only the adapter list is reported.
        var rules = series ?? Array.Empty<GpuSeriesRule>();

        // Prefer SetupDi; fall back to EnumDisplayDevices only when the SetupDi pass fails.
        if (TryDetectViaSetupApi(rules, out var matched, out var seenAdapters, out foundAmdAdapter, out var bestName, out matchedSeries))
        {
            if (matched)
            {
                gpuInfo = bestName;
                return true;
            }

            if (seenAdapters.Count > 0)
            {
                // Distinct drops identical lines, for example two cards of the same model.
                gpuInfo = string.Join(Environment.NewLine, seenAdapters.Distinct());
            }

            return false;
        }

        try
        {
            var allAdapters = new List<string>();
            uint devNum = 0;
            while (true)
            {
                var dd = new DISPLAY_DEVICE();
                // cb must hold the structure size, or the call fails.
                dd.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));

                // Returns false once devNum passes the last adapter, which ends the loop.
                if (!EnumDisplayDevices(null, devNum, ref dd, 0))
                {
                    break;
                }

                // DeviceString is the human-readable card name, e.g. "AMD Radeon RX 7900 XTX".
                // DeviceID carries the VEN/DEV PCI codes when the card is present.
                var deviceString = dd.DeviceString ?? string.Empty;
                var deviceId = dd.DeviceID ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(deviceString) || !string.IsNullOrWhiteSpace(deviceId))
                {
                    allAdapters.Add($"{deviceString} [{deviceId}]");
                }

                if (!foundAmdAdapter && IsAmdAdapter(deviceId, deviceString))
                {
                    foundAmdAdapter = true;
                }

                // Stops at the first supported AMD adapter, so the adapter list is not reported in
                // that case.
                if (IsAmdAdapter(deviceId, deviceString) && TryMatchSeries(rules, deviceString, deviceId, out var matchedName))
                {
                    gpuInfo = deviceString.Trim();
                    matchedSeries = matchedName;
                    return true;
                }

                devNum++;
            }

            if (allAdapters.Count > 0)
            {
                gpuInfo = string.Join(Environment.NewLine, allAdapters.Distinct());
            }
        }
        catch
        {
            // Fall through; caller treats this as "no supported GPU" rather than hard failure.
        }

        // Reached when nothing matched or the fallback threw. gpuInfo then holds the adapter list,
        // or is empty if nothing was read.
        return false;
    }

    /// <summary>
    /// Attempts to detect the supported AMD GPU via Windows SetupDi APIs.
    /// </summary>
    /// <param name="rules">Supported GPU series list.</param>
    /// <param name="matched">True if a series was found across the SetupDi pass.</param>
    /// <param name="seenAdapters">Adapter names seen during enumeration.</param>
    /// <param name="foundAmd">Whether an AMD vendor adapter was seen (even if not a supported one).</param>
    /// <param name="bestName">The best-matching name to display in message dialogs.</param>
    /// <param name="matchedSeriesName">Name of matched series, used for match output.</param>
    /// <returns>True if the SetupDi pass ran successfully.</returns>
    private static bool TryDetectViaSetupApi(
        IReadOnlyList<GpuSeriesRule> rules,
        out bool matched,
        out List<string> seenAdapters,
        out bool foundAmd,
        out string bestName,
        out string? matchedSeriesName)
    {
        matched = false;
        matchedSeriesName = null;
        foundAmd = false;
        bestName = string.Empty;
        seenAdapters = new List<string>();

        Guid displayClass = new Guid("{4d36e968-e325-11ce-bfc1-08002be10318}"); // GUID_DEVCLASS_DISPLAY
        IntPtr hDevInfo = IntPtr.Zero;

        try
        {
            hDevInfo = SetupDiGetClassDevs(ref displayClass, null, IntPtr.Zero, DIGCF_PRESENT);
            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE (-1). Zero is checked
            // as well.
            if (hDevInfo == IntPtr.Zero || hDevInfo == new IntPtr(-1))
            {
                return false;
            }

            uint i = 0;
            while (true)
            {
                var devInfo = new SP_DEVINFO_DATA();
                // cbSize must be set before every call, or SetupDiEnumDeviceInfo rejects the
                // structure. Marshal.SizeOf gives the correct size for 32-bit and 64-bit, because
                // Reserved is pointer-sized.
                devInfo.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                if (!SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfo))
                {
                    break;
                }

                i++;

                // Many display devices have no friendly name, so the device description is used
                // instead.
                var friendly = GetDevicePropertyMultiSz(hDevInfo, ref devInfo, SPDRP_FRIENDLYNAME) ??
                               GetDevicePropertyMultiSz(hDevInfo, ref devInfo, SPDRP_DEVICEDESC) ??
                               string.Empty;

                var hwid = GetDevicePropertyMultiSz(hDevInfo, ref devInfo, SPDRP_HARDWAREID) ?? string.Empty;

                var displayLine = $"{friendly} [{hwid}]".Trim();
                if (!string.IsNullOrWhiteSpace(displayLine))
                {
                    seenAdapters.Add(displayLine);
                }

                // This is a looser vendor test than IsAmdAdapter, which needs both "AMD" and
                // "RADEON" in the name.
                if (PciVenAmd.IsMatch(hwid) || friendly.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    foundAmd = true;
                }

                // Series matching here is not gated on the AMD check above, unlike the fallback
                // path. The first matching device wins, but the loop keeps going so that
                // seenAdapters and foundAmd cover every device.
                if (!matched && TryMatchSeries(rules, friendly, hwid, out var mname))
                {
                    matched = true;
                    matchedSeriesName = mname;
                    // If a series matched only by hardware ID and there is no name, a readable
                    // label is built from the series name.
                    bestName = string.IsNullOrWhiteSpace(friendly) ? $"AMD {mname} (matched by Hardware ID)" : friendly.Trim();
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Same handle test as above, so destroy is only called on a list that was actually
            // created, including after an exception.
            if (hDevInfo != IntPtr.Zero && hDevInfo != new IntPtr(-1))
            {
                _ = SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }
    }

    /// <summary>
    /// Retrieves a REG_SZ / probing multi-string property and returns the first segment.
    /// </summary>
    /// <param name="hDevInfo">Setup device info handle.</param>
    /// <param name="devInfoData">Enumerated device info data.</param>
    /// <param name="property">Property identifier (e.g. SPDRP_DEVICEDESC).</param>
    /// <returns>The first string of the property, or null if not present.</returns>
    private static string? GetDevicePropertyMultiSz(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfoData, uint property)
    {
        // First call passes no buffer only to learn the size. It is expected to return false with
        // "insufficient buffer", so its result is ignored and only required is used.
        SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, property, out _, IntPtr.Zero, 0, out var required);

        // Typical "not present" value for missing string props.
        if (required == 0)
        {
            return null;
        }

        // required is a byte count that includes the terminating nulls, so a UTF-16 string always
        // fits.
        var buf = Marshal.AllocHGlobal((int)required);

        try
        {
            if (!SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, property, out _, buf, required, out _))
            {
                return null;
            }

            // Reads only up to the first null. For a multi-string property such as the hardware
            // ID, only the first and most specific entry is returned.
            var s = Marshal.PtrToStringUni(buf);
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            return s.Trim();
        }
        finally
        {
            // Freed in finally so the early returns above do not leak the buffer.
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// Checks if the device is an AMD Radeon GPU (matches 1002 vendor ID or "AMD Radeon" description).
    /// </summary>
    /// <param name="deviceId">Hardware ID string.</param>
    /// <param name="deviceString">Marketing name string.</param>
    /// <returns>True if it is an AMD GPU.</returns>
    private static bool IsAmdAdapter(string deviceId, string deviceString)
    {
        // This is a plain substring test, without the word boundaries used by PciVenAmd.
        if (deviceId.AsSpan().Contains("VEN_1002".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var name = deviceString.ToUpperInvariant();
        return name.Contains("AMD") && name.Contains("RADEON");
    }

    /// <summary>
    /// Attempts to match the given display description or device ID with known GPU series rules.
    /// </summary>
    /// <param name="rules">Supported GPU series rule list.</param>
    /// <param name="name">Marketing name used by the adapter.</param>
    /// <param name="hardwareId">Hardware ID string of the adapter.</param>
    /// <param name="seriesName">If matched, outputs the name of the series (e.g., RX 7000).</param>
    /// <returns>True if matched.</returns>
    private static bool TryMatchSeries(IReadOnlyList<GpuSeriesRule> rules, string name, string hardwareId, out string seriesName)
    {
        seriesName = string.Empty;
        foreach (var rule in rules)
        {
            // Every rule is tried by name before any rule is tried by hardware ID. A name match on
            // a later rule therefore beats an ID match on an earlier one.
            if (rule.MatchesName(name))
            {
                seriesName = rule.Name;
                return true;
            }
        }

        // If no name matched, check hardware ID codes
        foreach (var rule in rules)
        {
            if (rule.MatchesDeviceId(hardwareId))
            {
                seriesName = rule.Name;
                return true;
            }
        }

        return false;
    }
}
