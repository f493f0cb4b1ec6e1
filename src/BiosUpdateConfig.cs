/*
 * Reads the BIOS folder's INI-style config and turns its values into the settings a flash run
 * uses, and checks that the needed files are on disk. One path reads GPU_SERIES lines into name
 * and device-ID regex rules, and falls back to a preset when none parse. A separate path requires
 * exactly one usable BIOS_COUNT of 1 or 2. The helpers then map that mode, plus a dual-BIOS target
 * or step, to a ROM file name. Both loaders reread the file on every call and share no cached
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace EvraTro
{
    /// <summary>
    /// Single vs two GPU BIOS images — **only** read from BIOS "bios_config.ini" (key BIOS_COUNT=1 or BIOS_COUNT=2).
    /// Run fails if the config is missing or invalid.
    /// </summary>
    internal static class BiosUpdateConfig
    {
        /// <summary>
        /// Both loaders combine this with "BIOS", so the file is found relative to the process
        /// working directory, not the executable folder.
        /// </summary>
        private const string ConfigFileName = "bios_config.ini";

        /// <summary>
        /// Reads "GPU_SERIES=" lines from the config file; falls back to the built-in preset when none are usable.
        /// </summary>
        public static IReadOnlyList<GpuSeriesRule> LoadGpuSeries(out string sourceNote)
        {
            string path = Path.Combine("BIOS", ConfigFileName);
            var rules = new List<GpuSeriesRule>();
            var warnings = new List<string>();
            if (File.Exists(path))
            {
                try
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        // Blank lines and lines starting with '#' or ';' are comments; trimming
                        // first means indented comments are skipped too.
                        string line = raw.Trim();
                        if (line.Length == 0
                            || line.StartsWith("#", StringComparison.Ordinal)
                            || line.StartsWith(";", StringComparison.Ordinal))
                            continue;
                        // Key is letters, digits and underscores; the value must be non-empty, so
                        // "GPU_SERIES=" with nothing after it fails to match and is skipped
                        // without a warning.
                        Match m = Regex.Match(line, @"^(?<k>[A-Za-z0-9_]+)\s*=\s*(?<v>.+)$");
                        if (!m.Success || !m.Groups["k"].Value.Equals("GPU_SERIES", StringComparison.OrdinalIgnoreCase))
                            continue;
                        GpuSeriesRule rule;
                        string error;
                        // A bad line adds a warning but does not stop the loop, so the valid lines
                        // around it still become rules.
                        if (TryParseGpuSeries(m.Groups["v"].Value.Trim(), out rule, out error))
                            rules.Add(rule);
                        else
                            warnings.Add(error ?? "Invalid GPU_SERIES line.");
                    }
                }
                catch (Exception ex)
                {
                    // Any read error throws away rules already parsed and returns the preset
                    // instead of a partial list.
                    sourceNote = "Failed to read GPU_SERIES (" + ex.Message + "); using built-in preset R7000, W7000.";
                    return CreatePresetSeries();
                }
            }
            // Reached both when the file is absent and when no line parsed; warnings are attached
            // so bad lines still show up in the note.
            if (rules.Count == 0)
            {
                sourceNote = File.Exists(path)
                    ? "No GPU_SERIES lines in bios_config.ini; using built-in preset R7000, W7000."
                    : "Config file missing; using built-in preset R7000, W7000.";
                if (warnings.Count > 0)
                    sourceNote = sourceNote + " " + string.Join(" ", warnings);
                return CreatePresetSeries();
            }
            // Success note lists rule names in file order, e.g. "GPU series from
            // BIOS\bios_config.ini: R7000, W7000".
            sourceNote = "GPU series from " + path + ": " + string.Join(", ", rules.Select(r => r.Name));
            if (warnings.Count > 0)
                sourceNote = sourceNote + " Warnings: " + string.Join(" ", warnings);
            return rules;
        }

        /// <summary>Built-in rules when "GPU_SERIES=" lines absent from the file.</summary>
        public static IReadOnlyList<GpuSeriesRule> CreatePresetSeries()
        {
            // Each preset goes through the same parser as file lines, so a bad preset pattern
            // throws at call time rather than giving a half-built rule.
            return new[]
            {
                ParseOrThrow("R7000;;\\b(?:RX\\s*)?7\\d{3}\\b;;DEV_74[0-9A-F]{2}"),
                ParseOrThrow("W7000;;\\bW\\s*7\\d{3}\\b;;DEV_74[0-9A-F]{2}")
            };
        }

        /// <summary>
        /// Used only for the built-in presets, where a parse failure is a coding error and so
        /// throws instead of returning a warning.
        /// </summary>
        private static GpuSeriesRule ParseOrThrow(string value)
        {
            GpuSeriesRule rule;
            string error;
            if (!TryParseGpuSeries(value, out rule, out error))
                throw new InvalidOperationException(error ?? "Invalid preset GPU_SERIES.");
            return rule;
        }

        private static bool TryParseGpuSeries(string value, out GpuSeriesRule rule, out string error)
        {
            rule = null;
            error = null;
            // Fields are separated by ";;", so neither regex can itself contain ";;". For example,
            // "W7000;;\bW\s*7\d{3}\b" gives 2 parts, with no device-ID rule.
            string[] parts = value.Split(new[] { ";;" }, StringSplitOptions.None);
            // One part (no regex) or four or more parts are rejected; two or three parts are
            // accepted.
            if (parts.Length < 2 || parts.Length > 3)
            {
                error = "GPU_SERIES must be Name;;NameRegex or Name;;NameRegex;;DeviceIdRegex: " + value;
                return false;
            }
            string name = parts[0].Trim();
            string namePattern = parts[1].Trim();
            // The device-ID field is optional; when it is missing or blank, DeviceIdPattern is
            // left null rather than set to a match-all regex.
            string deviceIdPattern = parts.Length == 3 ? parts[2].Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(namePattern))
            {
                error = "GPU_SERIES name and name regex are required: " + value;
                return false;
            }
            try
            {
                // Both patterns are compiled here, case-insensitive and culture-invariant, so an
                // invalid regex is reported as a parse error for this line instead of failing
                // later during matching.
                rule = new GpuSeriesRule
                {
                    Name = name,
                    NamePattern = new Regex(namePattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                    DeviceIdPattern = string.IsNullOrWhiteSpace(deviceIdPattern)
                        ? null
                        : new Regex(deviceIdPattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)
                };
                return true;
            }
            catch (Exception ex)
            {
                error = "Invalid GPU_SERIES regex for " + name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unlike LoadGpuSeries there is no fallback: a missing file, a read error, an invalid
        /// value or no BIOS_COUNT key all return false with an error, and count stays Single.
        /// </summary>
        public static bool TryLoad(out BiosCountMode count, out string error)
        {
            count = BiosCountMode.Single;
            error = null;
            string path = Path.Combine("BIOS", ConfigFileName);
            if (!File.Exists(path))
            {
                error = "Config file not found: " + path + " (place bios_config.ini in the BIOS folder)";
                return false;
            }
            try
            {
                string[] lines = File.ReadAllLines(path);
                int? parsed = null;
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0
                        || line.StartsWith("#", StringComparison.Ordinal)
                        || line.StartsWith(";", StringComparison.Ordinal))
                        continue;
                    Match m = Regex.Match(line, @"^(?<k>[A-Za-z0-9_]+)\s*=\s*(?<v>.+)$");
                    if (!m.Success)
                        continue;
                    string key = m.Groups["k"].Value.Trim();
                    string valRaw = m.Groups["v"].Value.Trim();
                    // BIOSCOUNT without the underscore is accepted as the same key, and both are
                    // case-insensitive.
                    if (!key.Equals("BIOS_COUNT", StringComparison.OrdinalIgnoreCase)
                        && !key.Equals("BIOSCOUNT", StringComparison.OrdinalIgnoreCase))
                        continue;
                    int n;
                    // Any single bad value fails the whole load right away, even if a valid
                    // BIOS_COUNT appears elsewhere. "BIOS_COUNT = 3" stops here, while "BIOS_COUNT
                    // = 2" gives n = 2.
                    if (!int.TryParse(valRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || (n != 1 && n != 2))
                    {
                        error = "Invalid BIOS_COUNT in bios_config.ini: " + valRaw + " (only 1 or 2 allowed)";
                        return false;
                    }
                    // Several valid lines do not conflict; the last one read wins, e.g. 1 then 2
                    // gives Dual.
                    parsed = n;
                }
                if (!parsed.HasValue)
                {
                    error = "Config file bios_config.ini is missing BIOS_COUNT=1 or BIOS_COUNT=2";
                    return false;
                }
                // Only the values 1 and 2 can reach this line, so 2 maps to Dual and 1 maps to
                // Single.
                count = parsed.Value == 2 ? BiosCountMode.Dual : BiosCountMode.Single;
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to read config file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Step-based variant: in Dual mode, step 0 maps to oc.rom and every other index, negatives
        /// included, maps to silent.rom.
        /// </summary>
        public static string GetRomFileName(BiosCountMode mode, int stepIndexZeroBased)
        {
            switch (mode)
            {
                case BiosCountMode.Single:
                    return "flash.rom";
                case BiosCountMode.Dual:
                    // Mode values that are neither Single nor Dual fall to the default case and
                    // use flash.rom.
                    return stepIndexZeroBased == 0 ? "oc.rom" : "silent.rom";
                default:
                    return "flash.rom";
            }
        }

        public static string GetRomFileName(BiosCountMode mode, DualBiosTarget? dualTarget)
        {
            if (mode != BiosCountMode.Dual)
                return "flash.rom";
            // Only Silent gives silent.rom; any other value gives oc.rom, and a null target is
            // read as the enum's default value.
            return dualTarget.GetValueOrDefault() == DualBiosTarget.Silent ? "silent.rom" : "oc.rom";
        }

        public static DualBiosTarget GetOppositeTarget(DualBiosTarget target)
        {
            return target == DualBiosTarget.Silent ? DualBiosTarget.Oc : DualBiosTarget.Silent;
        }

        public static string GetDualTargetDisplayName(DualBiosTarget target)
        {
            return target == DualBiosTarget.Silent ? "Silent BIOS" : "OC BIOS";
        }

        /// <summary>
        /// Chooses which ROM to flash from the saved dual-BIOS state. It fails only when there is
        /// no state or no recorded switch selection.
        /// </summary>
        public static bool TryResolveDualRom(DualBiosState st, out string romFile, out DualBiosTarget flashTarget, out string error)
        {
            romFile = string.Empty;
            flashTarget = DualBiosTarget.Oc;
            error = null;
            if (st == null || st.SelectedTarget == null)
            {
                error = "Dual BIOS: no OC/Silent selection found. Please restart from normal mode and select the current switch position.";
                return false;
            }
            // In the ReadySecondFlash phase the other BIOS is flashed. For example, a recorded
            // Silent selection then gives Oc and oc.rom; in every other phase the selected target
            // itself is used.
            flashTarget = st.Phase == DualBiosPhase.ReadySecondFlash
                ? GetOppositeTarget(st.SelectedTarget.Value)
                : st.SelectedTarget.Value;
            romFile = GetRomFileName(BiosCountMode.Dual, flashTarget);
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order (folder, tool, then ROMs), and only the first missing item
        /// is reported. On success the message lists each file found on its own line.
        /// </summary>
        public static bool CheckRomFilesExist(BiosCountMode mode, out string message)
        {
            message = string.Empty;
            if (!Directory.Exists("BIOS"))
            {
                message = "BIOS folder not found";
                return false;
            }
            string tool = Path.Combine("BIOS", "amdvbflash.exe");
            if (!File.Exists(tool))
            {
                message = "Flash tool not found: amdvbflash.exe";
                return false;
            }
            // Every mode other than Single falls through to the dual check, which needs both
            // oc.rom and silent.rom.
            if (mode == BiosCountMode.Single)
            {
                string p = Path.Combine("BIOS", "flash.rom");
                if (!File.Exists(p))
                {
                    message = "BIOS file not found: flash.rom";
                    return false;
                }
                message = "Found flash tool: " + Path.GetFileName(tool) + "\r\nFound BIOS file: flash.rom";
                return true;
            }
            string ocRom = Path.Combine("BIOS", "oc.rom");
            string silentRom = Path.Combine("BIOS", "silent.rom");
            if (!File.Exists(ocRom))
            {
                message = "BIOS file not found: oc.rom";
                return false;
            }
            if (!File.Exists(silentRom))
            {
                message = "BIOS file not found: silent.rom";
                return false;
            }
            message = "Found flash tool: " + Path.GetFileName(tool) + "\r\nFound BIOS file: oc.rom\r\nFound BIOS file: silent.rom";
            return true;
        }
    }
}
