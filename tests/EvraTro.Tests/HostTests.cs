/*
 * Calls the helpers behind the precheck and the flash directly, without the main window. Each test
 * first runs Reset, so it sees the default adapter, the driver registry entry and the BIOS folder
 * unless it overrides them. The tests check GPU series matching, numeric driver version
 * comparison, the driver registry lookup, Windows Update detection and pausing, the service and
 * Safe Boot whitelist lifecycle, and read-back verification of a flash.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using static EvraTro.Tests.TestEnv;

namespace EvraTro.Tests
{
    /// <summary>The checks and host calls the precheck and the flash rest on, on the stand-ins.</summary>
    public class HostTests
    {
        /// <summary>
        /// Four rows: a preset model; an empty name matched by hardware id alone; a vendor id
        /// outside every preset series; a non-vendor adapter. When nothing matches, the info string
        /// appends the hardware id in brackets and the series is null.
        /// </summary>
        [Theory]
        [InlineData(SupportedAdapter, true, true, "AMD Radeon RX 7900 XTX", "R7000")]
        [InlineData(@"|PCI\VEN_1002&DEV_7480&SUBSYS_0E3A1002", true, true, "AMD R7000 (matched by Hardware ID)", "R7000")]
        [InlineData(@"AMD Radeon RX 6800 XT|PCI\VEN_1002&DEV_73BF", false, true, @"AMD Radeon RX 6800 XT [PCI\VEN_1002&DEV_73BF]", null)]
        [InlineData(@"Microsoft Basic Display Adapter|ROOT\BasicDisplay", false, false, @"Microsoft Basic Display Adapter [ROOT\BasicDisplay]", null)]
        public void GpuDetectionMatchesThePresetSeries(string adapter, bool supported, bool amd, string info, string series)
        {
            Reset(adapter: adapter);
            string gpuInfo;
            bool foundAmd;
            string matched;
            Assert.Equal(supported, GpuDetector.TryDetectSupported(BiosUpdateConfig.CreatePresetSeries(), out gpuInfo, out foundAmd, out matched));
            Assert.Equal(amd, foundAmd);
            Assert.Equal(info, gpuInfo);
            Assert.Equal(series, matched);
        }

        [Fact]
        public void GpuDetectionUsesConfiguredSeries()
        {
            Reset(adapter: @"AMD Radeon RX 6800 XT|PCI\VEN_1002&DEV_73BF");
            // A GPU_SERIES line sets the series name, an empty field and a regex. The regex
            // \bRX\s*6\d{3}\b matches "RX 6800" in this adapter name, so the series is reported as
            // R6000.
            File.WriteAllText(Path.Combine("BIOS", "bios_config.ini"), "BIOS_COUNT=1\nGPU_SERIES=R6000;;\\bRX\\s*6\\d{3}\\b\n");
            string note, gpuInfo, matched;
            bool foundAmd;
            Assert.True(GpuDetector.TryDetectSupported(BiosUpdateConfig.LoadGpuSeries(out note), out gpuInfo, out foundAmd, out matched));
            Assert.Equal("R6000", matched);
        }

        /// <summary>
        /// Versions compare field by field as numbers. "33" wins at its first field. "32.0.23017"
        /// ties on three fields and then lacks the fourth, so it fails. An extra trailing field
        /// passes. A non-numeric field fails.
        /// </summary>
        [Theory]
        [InlineData("32.0.23017.1001", "32.0.23017.1001", true)]
        [InlineData("32.0.9000.1", "32.0.23017.1001", false)]
        [InlineData("33", "32.0.23017.1001", true)]
        [InlineData("32.0.23017", "32.0.23017.1001", false)]
        [InlineData("32.0.23017.1001.0", "32.0.23017.1001", true)]
        [InlineData("32.0.x.1001", "32.0.23017.1001", false)]
        public void DriverVersionsCompareAsNumbers(string version, string required, bool expected)
        {
            Assert.Equal(expected, AmdGpuDriverVersion.IsVersionGreaterOrEqual(version, required));
        }

        [Fact]
        public void DriverVersionIsReadFromTheAmdDisplayAdapterEntry()
        {
            // No driver entry from Reset. The test builds two display class entries of its own.
            Reset(driverVersion: null);
            using (RegistryKey other = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000"))
            {
                other.SetValue("DriverDesc", "Microsoft Basic Display Adapter");
                other.SetValue("ProviderName", "Microsoft");
                other.SetValue("DriverVersion", "10.0.19041.1");
            }
            string version, source, path;
            // The Microsoft basic adapter entry alone is not taken as the vendor driver.
            Assert.False(AmdGpuDriverVersion.TryGetAmdDisplayDriverVersion(out version, out source, out path));
            using (RegistryKey amd = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0001"))
            {
                amd.SetValue("DriverDesc", "AMD Radeon RX 7800 XT");
                amd.SetValue("MatchingDeviceId", @"pci\ven_1002&dev_747e");
                amd.SetValue("DriverVersion", "32.0.23017.1001");
            }
            Assert.True(AmdGpuDriverVersion.TryGetAmdDisplayDriverVersion(out version, out source, out path));
            Assert.Equal("32.0.23017.1001", version);
            Assert.Equal("AMD Radeon RX 7800 XT", source);
            // The returned path names the subkey the version was read from.
            Assert.EndsWith(@"{4d36e968-e325-11ce-bfc1-08002be10318}\0001", path);
        }

        [Fact]
        public void PendingRebootIsUpdateWorkAndThePauseWritesThreeDays()
        {
            Reset();
            string notes;
            // With no pending-reboot key and a search that cannot run, nothing counts as pending.
            // The failure appears only in the notes.
            Assert.False(WindowsUpdateHelper.HasPendingWindowsUpdateWork(TimeSpan.FromSeconds(5), out notes));
            Assert.Contains("Windows Update search could not run", notes);
            // The presence of this key alone counts as pending update work.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired").Dispose();
            Assert.True(WindowsUpdateHelper.HasPendingWindowsUpdateWork(TimeSpan.FromSeconds(5), out notes));
            Assert.Contains(@"Reboot pending: HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", notes);

            string error;
            Assert.True(WindowsUpdateHelper.TryPauseUpdatesForThreeDays(out error), error);
            string expiry = (string)RegistryValue(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime");
            // The expiry must fall within one minute short of three days from now, which allows
            // for the time between the write and this check.
            Assert.InRange(DateTime.Parse(expiry).ToUniversalTime() - DateTime.UtcNow, TimeSpan.FromDays(3) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(3));
        }

        [Fact]
        public void ServiceIsInstalledWhitelistedAndRemoved()
        {
            Reset();
            string message;
            // Installing also starts the service and adds the Safe Boot whitelist entry.
            Assert.True(WindowsServiceInstaller.EnsureInstalledAndStarted("/opt/EvraTro.exe", out message), message);
            Assert.Equal("Started", StateFile("service/state").Trim());
            // Removing the whitelist entry leaves the service itself running.
            Assert.True(WindowsServiceInstaller.TryUnregisterSafeBootWhitelist(out message), message);
            Assert.Null(RegistryValue(WhitelistKey, ""));
            Assert.Equal("Started", StateFile("service/state").Trim());

            Assert.True(WindowsServiceInstaller.EnsureInstalledAndStarted("/opt/EvraTro.exe", out message), message);
            Assert.Equal("Service", RegistryValue(WhitelistKey, ""));
            Assert.True(WindowsServiceInstaller.TryStopAndDeleteService(out message), message);
            Assert.Equal(string.Empty, StateFile("service/state"));
            Assert.Null(RegistryValue(WhitelistKey, ""));
            // Deleting a service that is already gone still succeeds and says so in the message.
            Assert.True(WindowsServiceInstaller.TryStopAndDeleteService(out message), message);
            Assert.Contains("is not installed", message);

            // Without the wrapper executable the install fails before anything is registered.
            File.Delete(Path.Combine(AppDir, "EvraTroService.exe"));
            Assert.False(WindowsServiceInstaller.EnsureInstalledAndStarted("/opt/EvraTro.exe", out message));
            Assert.Contains("WinSW service wrapper not found", message);
        }

        [Fact]
        public void FlashIsVerifiedByReadingTheImageBack()
        {
            Reset();
            string result, output;
            bool verified, matched;
            Assert.True(BiosFlasher.FlashBios("oc.rom", out result, out output, out verified, out matched));
            Assert.True(verified && matched, result);

            // Replaces the flasher with a script that writes unrelated text to the read-back file
            // on "-s". Programming still succeeds, but verification fails.
            File.WriteAllText(Path.Combine("BIOS", "amdvbflash.exe"), "#!/bin/sh\n[ \"$1\" = -s ] && echo \"a different image than the ROM\" > \"$3\"\necho \"programmed $*\"\n");
            Assert.True(BiosFlasher.FlashBios("silent.rom", out result, out output, out verified, out matched));
            Assert.False(verified);
            Assert.Contains("read-back does not match", result);

            // With no flasher to start, FlashBios itself returns false.
            File.Delete(Path.Combine("BIOS", "amdvbflash.exe"));
            Assert.False(BiosFlasher.FlashBios("oc.rom", out result, out output, out verified, out matched));
            Assert.Contains("Unable to start", result);
        }
    }
}
