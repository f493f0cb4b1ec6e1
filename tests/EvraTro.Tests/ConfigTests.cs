using System.IO;
using System.Linq;
using Xunit;
using static EvraTro.Tests.TestEnv;

namespace EvraTro.Tests
{
    /// <summary>The rules of bios_config.ini and dualbios_state.json that every flow reads.</summary>
    public class ConfigTests
    {
        /// <summary>
        /// The path is relative to the current directory, the same BIOS folder the code under test
        /// reads.
        /// </summary>
        private static void Config(string text)
        {
            File.WriteAllText(Path.Combine("BIOS", "bios_config.ini"), text);
        }

        [Fact]
        public void GpuSeriesLinesAreParsedAndBadOnesFallBackToThePreset()
        {
            Reset();
            // The lines are a comment, a valid three-part rule, a lowercase key with spaces and an
            // empty device part, a bad regex, and four parts. Only the first two survive.
            Config("; comment\nGPU_SERIES=R9000;;\\bRX\\s*9\\d{3}\\b;;DEV_75[0-9A-F]{2}\ngpu_series = Pro;;W\\d{4};;\nGPU_SERIES=Bad;;(\nGPU_SERIES=A;;b;;c;;d\n");
            string note;
            var rules = BiosUpdateConfig.LoadGpuSeries(out note);
            Assert.Equal(new[] { "R9000", "Pro" }, rules.Select(r => r.Name));
            Assert.True(rules[0].MatchesName("AMD Radeon RX 9070 XT"));
            Assert.True(rules[0].MatchesDeviceId(@"PCI\VEN_1002&DEV_7550"));
            // Pro's device part is empty, so it matches no device id.
            Assert.False(rules[1].MatchesDeviceId(@"PCI\VEN_1002&DEV_7550"));
            Assert.Contains("Invalid GPU_SERIES regex for Bad", note);
            Assert.Contains("GPU_SERIES must be Name;;NameRegex", note);

            // When no GPU_SERIES line survives, the built-in preset is used, even though other
            // keys are present.
            Config("GPU_SERIES=Bad;;(\nBIOS_COUNT=1\n");
            rules = BiosUpdateConfig.LoadGpuSeries(out note);
            Assert.Equal(new[] { "R7000", "W7000" }, rules.Select(r => r.Name));
            Assert.StartsWith("No GPU_SERIES lines in bios_config.ini; using built-in preset", note);

            // A missing file gives the same two-rule preset, with a different note.
            File.Delete(Path.Combine("BIOS", "bios_config.ini"));
            rules = BiosUpdateConfig.LoadGpuSeries(out note);
            Assert.Equal(2, rules.Count);
            Assert.StartsWith("Config file missing", note);
        }

        /// <summary>
        /// Single is 0 and Dual is 1. Comments are skipped, and BIOSCOUNT with spaces is accepted.
        /// One invalid value fails the whole load even between valid ones, and any failure leaves
        /// mode 0.
        /// </summary>
        [Theory]
        [InlineData("BIOS_COUNT=1", true, 0, null)]
        [InlineData("# two images\nBIOSCOUNT = 2", true, 1, null)]
        [InlineData("BIOS_COUNT=2\nBIOS_COUNT=two\nBIOS_COUNT=1", false, 0, "Invalid BIOS_COUNT in bios_config.ini: two")]
        [InlineData("GPU_SERIES=R7000;;7900", false, 0, "missing BIOS_COUNT=1 or BIOS_COUNT=2")]
        [InlineData(null, false, 0, "Config file not found")]
        public void BiosCountIsReadFromTheConfig(string text, bool ok, int expected, string error)
        {
            Reset();
            if (text == null)
                File.Delete(Path.Combine("BIOS", "bios_config.ini"));
            else
                Config(text);
            BiosCountMode mode;
            string message;
            Assert.Equal(ok, BiosUpdateConfig.TryLoad(out mode, out message));
            Assert.Equal((BiosCountMode)expected, mode);
            if (error != null)
                Assert.Contains(error, message);
        }

        [Theory]
        // Phase: 0 None, 1 AwaitingHardwareSwitch, 2 ReadySecondFlash. Target: 0 Oc, 1 Silent.
        [InlineData(0, 1, "silent.rom", 1)]
        [InlineData(2, 1, "oc.rom", 0)]
        public void DualRomFollowsThePhase(int phaseNumber, int selectedNumber, string rom, int targetNumber)
        {
            var phase = (DualBiosPhase)phaseNumber;
            var selected = (DualBiosTarget)selectedNumber;
            string romFile;
            DualBiosTarget flashTarget;
            string error;
            // In phase None the selected side is flashed first. In ReadySecondFlash the other side
            // is flashed: with Silent selected, that gives silent.rom and then oc.rom.
            Assert.True(BiosUpdateConfig.TryResolveDualRom(new DualBiosState { Phase = phase, SelectedTarget = selected }, out romFile, out flashTarget, out error));
            Assert.Equal(rom, romFile);
            Assert.Equal((DualBiosTarget)targetNumber, flashTarget);

            // Without a SelectedTarget, resolution fails and romFile is empty, not null.
            Assert.False(BiosUpdateConfig.TryResolveDualRom(new DualBiosState { Phase = phase }, out romFile, out flashTarget, out error));
            Assert.Equal(string.Empty, romFile);
            Assert.Contains("no OC/Silent selection", error);
        }

        [Fact]
        public void RomFileChecksReportTheFirstMissingItem()
        {
            Reset();
            string message;
            // Dual needs both oc.rom and silent.rom, and oc.rom is named first. Single needs only
            // flash.rom.
            File.Delete(Path.Combine("BIOS", "oc.rom"));
            File.Delete(Path.Combine("BIOS", "silent.rom"));
            Assert.False(BiosUpdateConfig.CheckRomFilesExist(BiosCountMode.Dual, out message));
            Assert.Equal("BIOS file not found: oc.rom", message);
            Assert.True(BiosUpdateConfig.CheckRomFilesExist(BiosCountMode.Single, out message));
            Assert.True(BiosFlasher.CheckBiosFilesForRom("flash.rom", out message));
            Assert.False(BiosFlasher.CheckBiosFilesForRom("silent.rom", out message));
            Assert.Equal("BIOS file not found: silent.rom", message);

            // Once the tool is missing, its message wins over any missing ROM, in both checks.
            File.Delete(Path.Combine("BIOS", "amdvbflash.exe"));
            Assert.False(BiosUpdateConfig.CheckRomFilesExist(BiosCountMode.Single, out message));
            Assert.Equal("Flash tool not found: amdvbflash.exe", message);
            Assert.False(BiosFlasher.CheckBiosFilesForRom("flash.rom", out message));
            Assert.Equal("Flash tool not found: amdvbflash.exe", message);

            Directory.Delete("BIOS", true);
            Assert.False(BiosUpdateConfig.CheckRomFilesExist(BiosCountMode.Dual, out message));
            Assert.Equal("BIOS folder not found", message);
            Assert.False(BiosFlasher.CheckBiosFilesForRom("flash.rom", out message));
            Assert.Equal("BIOS folder not found", message);
        }

        [Fact]
        public void DualStateRoundTripsAndAMalformedFileReadsAsNone()
        {
            Reset();
            DualBiosStateStore.Write(new DualBiosState { Mode = BiosCountMode.Dual, Phase = DualBiosPhase.ReadySecondFlash, CompletedSteps = 1, SelectedTarget = DualBiosTarget.Silent });
            DualBiosState state = DualBiosStateStore.TryRead();
            Assert.Equal(BiosCountMode.Dual, state.Mode);
            Assert.Equal(DualBiosPhase.ReadySecondFlash, state.Phase);
            Assert.Equal(1, state.CompletedSteps);
            Assert.Equal(DualBiosTarget.Silent, state.SelectedTarget);
            // Enums are stored as numbers, not names.
            Assert.Contains("\"Phase\": 2", File.ReadAllText("dualbios_state.json"));

            // Truncated JSON reads as null instead of throwing.
            File.WriteAllText("dualbios_state.json", "{ \"Mode\": ");
            Assert.Null(DualBiosStateStore.TryRead());
        }
    }
}
