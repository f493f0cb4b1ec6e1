/*
 * Drives each job of the program end to end through MainForm by way of TestEnv.Run, which waits
 * for a status line in the log and answers dialogs by button caption. Each test starts with Reset.
 * Some tests first arm state directly through SafeModeHelper and DualBiosStateStore, so a run can
 * start where a reboot would have left off. After a run, a test checks three places: the marker
 * files in the app folder, what the stub programs record in the state folder, and the registry.
 * Several tests chain runs, and each later run depends on the files and registry values the
 * earlier one left, so the order of steps inside a test matters.
 */
using System;
using System.IO;
using Xunit;
using static EvraTro.Tests.TestEnv;

namespace EvraTro.Tests
{
    /// <summary>The program's jobs, each driven through the main window on the stand-ins.</summary>
    public class FlowTests
    {
        /// <summary>
        /// The program registers commands here to run at next logon. A value name starting with "*"
        /// also runs in Safe Mode, which is why the Safe Mode relaunch entry has one and the dual
        /// BIOS prompt entry does not.
        /// </summary>
        private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        /// <summary>
        /// The status line a normal-mode run ends on once it has prepared the Safe Mode reboot.
        /// </summary>
        private const string Rebooting = "Check complete (all items processed)";

        /// <summary>
        /// Checks the full set of effects a Safe Mode reboot needs. The pending marker and the "*"
        /// RunOnce entry relaunch the program with --safemode-ui. The service has to be whitelisted
        /// for minimal boot and already running. The stub bcdedit must record minimal safeboot, and
        /// the stub shutdown must record an immediate restart.
        /// </summary>
        private static void AssertSafeModeArmed()
        {
            Assert.True(Exists("safemode_pending.txt"));
            Assert.Contains("--safemode-ui", (string)RegistryValue(RunOnceKey, "*EvraTroSafeModeUi"));
            Assert.Equal("Service", RegistryValue(WhitelistKey, ""));
            Assert.Equal("Started", StateFile("service/state").Trim());
            Assert.Equal("minimal", StateFile("safeboot").Trim());
            Assert.Contains("shutdown /r /t 0", StateFile("shutdown.log"));
        }

        [Fact]
        public void NormalModeSingleBiosPrecheckArmsSafeModeAndReboots()
        {
            Reset();
            // An empty argument list is normal mode. The single answer must be used by some
            // dialog, or Run fails on the leftover queue.
            string log = Run(new string[0], Rebooting, "Yes");
            Assert.Contains("Detected GPU: AMD Radeon RX 7900 XTX (series: R7000)", log);
            Assert.Contains("AMD driver version: 32.0.23017.1001 (AMD Radeon RX 7900 XTX)", log);
            Assert.Contains("meets requirement", log);
            // Under the test environment the update search fails. The precheck only logs this and
            // goes on to the BIOS file check.
            Assert.Contains("Windows Update search could not run", log);
            Assert.Contains("Found BIOS file: flash.rom", log);
            // The service wrapper config, written by the stub into the state folder, must point at
            // the executable running this test. This is how the service is tied to the program
            // itself.
            Assert.Contains("<executable>" + System.Windows.Forms.Application.ExecutablePath + "</executable>", StateFile("service/config.xml"));
            AssertSafeModeArmed();
            // Even a single-BIOS run leaves dual BIOS state behind, with Mode Single and no target
            // chosen.
            DualBiosState state = DualBiosStateStore.TryRead();
            Assert.Equal(BiosCountMode.Single, state.Mode);
            Assert.Null(state.SelectedTarget);
        }

        [Fact]
        public void NormalModeDualBiosAsksForTheSwitchPosition()
        {
            Reset(biosCount: 2);
            // Answers match a button caption by ordinal prefix, so the case of "SILENT BIOS" must
            // match the caption exactly.
            string log = Run(new string[0], Rebooting, "SILENT BIOS", "Yes");
            Assert.Contains("User selected current position: Silent BIOS → first flash silent.rom", log);
            Assert.Contains("Enter Safe Mode and flash the matching ROM (silent.rom)", log);
            AssertSafeModeArmed();
            DualBiosState state = DualBiosStateStore.TryRead();
            Assert.Equal(BiosCountMode.Dual, state.Mode);
            Assert.Equal(DualBiosTarget.Silent, state.SelectedTarget);
        }

        [Fact]
        public void UnconfirmedGpuOrBadConfigEndsTheRun()
        {
            // An adapter line is "name|hardware id". This id belongs to the vendor but to no
            // preset series, so the program asks for confirmation, and "No" ends the run.
            Reset(adapter: @"AMD Radeon RX 6800 XT|PCI\VEN_1002&DEV_73BF");
            string log = Run(new string[0], "Check ended (GPU requirement not met)", "No");
            Assert.Contains("[GPU Model Unconfirmed]", log);

            // Same GPU, but "Yes" forces the run on. The next step is the config file, where a
            // count of 3 is rejected.
            Reset(adapter: @"AMD Radeon RX 6800 XT|PCI\VEN_1002&DEV_73BF");
            File.WriteAllText(Path.Combine("BIOS", "bios_config.ini"), "BIOS_COUNT=3\n");
            log = Run(new string[0], "Check ended (BIOS config error)", "Yes");
            Assert.Contains("User chose to force continue.", log);
            Assert.Contains("Invalid BIOS_COUNT in bios_config.ini: 3", log);

            // With no answers given, any dialog that opens is closed and noted in the returned
            // text, so the run must still reach this status on its own.
            Reset(adapter: @"NVIDIA GeForce RTX 4090|PCI\VEN_10DE&DEV_2684");
            log = Run(new string[0], "Check ended (GPU requirement not met)");
            Assert.Contains(@"NVIDIA GeForce RTX 4090 [PCI\VEN_10DE&DEV_2684]", log);

            Reset();
            // Removing flash.rom stops the run before any Safe Mode setup, so no pending marker
            // may exist afterwards.
            File.Delete(Path.Combine("BIOS", "flash.rom"));
            log = Run(new string[0], "Check ended (BIOS flash files not found)");
            Assert.Contains("BIOS file not found: flash.rom", log);
            Assert.False(Exists("safemode_pending.txt"));
        }

        [Fact]
        public void DriverTooOldOrMissingOpensTheRequirementDialog()
        {
            Reset(driverVersion: "32.0.9000.1");
            // The version compares lower at its third field (9000 < 23017). "Retry Check" runs the
            // driver check again and still finds the old version, then "Cancel" ends the run.
            string log = Run(new string[0], "Check ended (driver version requirement not met)", "Retry Check", "Cancel");
            Assert.Contains("Current driver version 32.0.9000.1 is below required 32.0.23017.1001", log);
            Assert.Contains("Re-checking AMD GPU driver version", log);
            Assert.Contains("[AMD Driver Update Required]", log);

            // A null version makes Reset write no driver entry at all.
            Reset(driverVersion: null);
            log = Run(new string[0], "Check ended (driver version requirement not met)", "Cancel");
            Assert.Contains("AMD driver not detected", log);
        }

        /// <summary>
        /// Recreates the state a normal-mode run leaves before its reboot, without running the
        /// form: autorun entries, safeboot, the dual BIOS state and SAFEBOOT_OPTION, the variable
        /// Windows sets in Safe Mode and the program reads.
        /// </summary>
        private static void ArmSafeMode(DualBiosState state)
        {
            string message;
            Assert.True(SafeModeHelper.SetupSafeModeAutoRun(out message), message);
            Assert.True(SafeModeHelper.RebootToSafeMode(out message), message);
            DualBiosStateStore.Write(state);
            Environment.SetEnvironmentVariable("SAFEBOOT_OPTION", "MINIMAL");
        }

        [Fact]
        public void SafeModeSingleFlashProgramsVerifiesAndRestoresNormalBoot()
        {
            Reset();
            ArmSafeMode(new DualBiosState());
            // The run ends on the manual-reboot status after the last dialog is answered "No".
            string log = Run(new[] { "--safemode-ui" }, "Check complete (please reboot the PC manually)", "No");
            Assert.Contains("✓ BIOS flash completed successfully (verified)", log);
            // The stub flasher writes what it programs to adapter0.rom. Byte equality shows
            // flash.rom itself was written.
            Assert.Equal(File.ReadAllBytes(Path.Combine("BIOS", "flash.rom")), File.ReadAllBytes(Path.Combine(State, "adapter0.rom")));
            Assert.Contains("Single BIOS flash completed.", File.ReadAllText("precheck_history.log"));
            Assert.False(Exists("safemode_pending.txt"));
            // Success must undo everything arming set up: the dual BIOS state file, the RunOnce
            // entry and safeboot. An empty safeboot state file means it was removed.
            Assert.Null(DualBiosStateStore.TryRead());
            Assert.Null(RegistryValue(RunOnceKey, "*EvraTroSafeModeUi"));
            Assert.Equal(string.Empty, StateFile("safeboot"));
        }

        [Fact]
        public void SafeModeFlashFailureOrHeldLock()
        {
            Reset();
            ArmSafeMode(new DualBiosState());
            // While this handle holds the lock file with FileShare.None, the program cannot take
            // the flash lock.
            using (File.Open(Path.Combine(AppDir, "bios_flash.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string held = Run(new[] { "--safemode-ui" }, "Check ended (flash already in progress)");
                Assert.Contains("Another BIOS flash holds the flash lock", held);
            }
            // A held lock ends the run without changing anything, so Safe Mode stays armed for a
            // later attempt.
            Assert.True(Exists("safemode_pending.txt"));
            Assert.Equal("minimal", StateFile("safeboot").Trim());

            // Rewrites flash.rom without the signature, so the flash is refused. A failed flash
            // still returns the machine to normal boot, and adapter0.rom is never written.
            WriteRom("flash.rom", false);
            string log = Run(new[] { "--safemode-ui" }, "Check ended (BIOS flash failed)", "No");
            Assert.Contains("not a valid video BIOS image", log);
            Assert.Contains("[BIOS Flash Failed]", log);
            Assert.False(Exists("safemode_pending.txt"));
            Assert.Equal(string.Empty, StateFile("safeboot"));
            Assert.Equal(string.Empty, StateFile("adapter0.rom"));
        }

        [Fact]
        public void SafeModeDualFlashBothSidesAcrossTheSwitchPrompt()
        {
            Reset(biosCount: 2);
            // Kept so the first flash can be compared byte for byte.
            byte[] oc = File.ReadAllBytes(Path.Combine("BIOS", "oc.rom"));
            ArmSafeMode(new DualBiosState { Mode = BiosCountMode.Dual, SelectedTarget = DualBiosTarget.Oc });
            // The first flash uses the side recorded as selected. The program then offers a
            // shutdown, and "Cancel" declines it.
            string log = Run(new[] { "--safemode-ui" }, "User chose not to shut down now", "Cancel");
            Assert.Contains("Dual BIOS first flash: OC BIOS → oc.rom", log);
            Assert.Equal(oc, File.ReadAllBytes(Path.Combine(State, "adapter0.rom")));
            // Between the two flashes the service leaves the Safe Boot whitelist and safeboot is
            // cleared. The next start is a normal boot, where the RunOnce prompt asks the user to
            // move the switch.
            Assert.Equal(DualBiosPhase.AwaitingHardwareSwitch, DualBiosStateStore.TryRead().Phase);
            Assert.Contains("--dualbios-prompt", (string)RegistryValue(RunOnceKey, "EvraTroDualBiosPrompt"));
            Assert.Null(RegistryValue(WhitelistKey, ""));
            Assert.Equal(string.Empty, StateFile("safeboot"));

            // With no SAFEBOOT_OPTION, the prompt run behaves as a normal boot.
            Environment.SetEnvironmentVariable("SAFEBOOT_OPTION", null);
            // This run is done once the stub shutdown records a power-off rather than a log line.
            // "No" then "OK" leads to shutting down with the phase unchanged, so the prompt can
            // appear again.
            log = Run(new[] { "--dualbios-prompt" }, _ => StateFile("shutdown.log").Contains("/s /t 0"), "No", "OK");
            Assert.Contains("Do not flip the BIOS switch while the system is powered on.", log);
            Assert.Equal(DualBiosPhase.AwaitingHardwareSwitch, DualBiosStateStore.TryRead().Phase);

            // "Yes" confirms the switch was moved. The program re-arms Safe Mode, drops the prompt
            // entry and advances to the second flash.
            log = Run(new[] { "--dualbios-prompt" }, _ => StateFile("shutdown.log").Contains("/r /t 0"), "Yes");
            Assert.Null(RegistryValue(RunOnceKey, "EvraTroDualBiosPrompt"));
            Assert.Equal(DualBiosPhase.ReadySecondFlash, DualBiosStateStore.TryRead().Phase);
            AssertSafeModeArmed();

            Environment.SetEnvironmentVariable("SAFEBOOT_OPTION", "MINIMAL");
            // The second flash writes the opposite side from the first, here silent.rom after
            // oc.rom.
            log = Run(new[] { "--safemode-ui" }, "Check complete (please reboot the PC manually)", "No");
            Assert.Contains("Dual BIOS second flash: Silent BIOS → silent.rom", log);
            Assert.Equal(File.ReadAllBytes(Path.Combine("BIOS", "silent.rom")), File.ReadAllBytes(Path.Combine(State, "adapter0.rom")));
            Assert.Contains("Dual BIOS flash completed (both sides).", File.ReadAllText("precheck_history.log"));
            Assert.Null(DualBiosStateStore.TryRead());
            // After both sides are done, the service is gone. The stub wrapper's status reports
            // NonExistent.
            Assert.Equal("NonExistent", ServiceStatus());
        }

        [Fact]
        public void SafeModeWithCompletionMarkerOnlyRestoresBootAndWithoutMarkerChangesNothing()
        {
            Reset();
            // Safe Mode is flagged but no pending marker exists, so the run must end without
            // touching boot settings.
            Environment.SetEnvironmentVariable("SAFEBOOT_OPTION", "MINIMAL");
            string log = Run(new[] { "--safemode-ui" }, "Check ended (no pending task)");
            Assert.Contains("no pending task", log);
            Assert.Equal(string.Empty, StateFile("bcdedit.log"));

            string message;
            // Sets safeboot so there is something for the completion marker path to restore.
            Assert.True(SafeModeHelper.RebootToSafeMode(out message), message);
            File.WriteAllText(Path.Combine(AppDir, "bios_flash_completed.txt"), "done");
            log = Run(new[] { "--safemode-ui" }, "Check complete (please reboot the PC manually)", "No");
            Assert.Contains("[Operation Complete]", log);
            Assert.Contains("bcdedit /deletevalue {current} safeboot", StateFile("bcdedit.log"));
            Assert.False(Exists("bios_flash_completed.txt"));
        }

        [Fact]
        public void FlashFailedReportIsShownOnceThenRemoved()
        {
            Reset();
            // A failure report left by an earlier flash is shown once in a dialog, then deleted.
            File.WriteAllText(Path.Combine(AppDir, "bios_flash_failed.txt"), "Flash of oc.rom failed: exit code 4");
            Environment.SetEnvironmentVariable("SAFEBOOT_OPTION", "MINIMAL");
            string log = Run(new[] { "--show-flash-failed" }, "Check ended (no pending task)", "OK");
            Assert.Contains("[BIOS Flash Failed] Flash of oc.rom failed: exit code 4", log);
            Assert.False(SafeModeHelper.HasFlashFailedReport());

            // The second run finds no report, so no failure dialog appears.
            log = Run(new[] { "--show-flash-failed" }, "Check ended (no pending task)");
            Assert.DoesNotContain("BIOS Flash Failed", log);
        }

        [Fact]
        public void LeftoverStateIsClearedInNormalModeUnlessADualFlowIsUnderWay()
        {
            // An unsupported adapter makes each run end right after the startup cleanup step.
            Reset(adapter: @"NVIDIA GeForce RTX 4090|PCI\VEN_10DE&DEV_2684");
            string message;
            Assert.True(WindowsServiceInstaller.EnsureInstalledAndStarted(Path.Combine(AppDir, "EvraTro.exe"), out message), message);
            // A dual flow waiting for the switch still needs the service, so cleanup must leave it
            // running.
            DualBiosStateStore.Write(new DualBiosState { Mode = BiosCountMode.Dual, Phase = DualBiosPhase.AwaitingHardwareSwitch });
            string log = Run(new string[0], "Check ended (GPU requirement not met)");
            Assert.DoesNotContain("Leftover service cleanup", log);
            Assert.Equal("Started", StateFile("service/state").Trim());

            DualBiosStateStore.Clear();
            // A completion marker with no dual state left triggers the full cleanup, which removes
            // the service and the marker.
            File.WriteAllText(Path.Combine(AppDir, "bios_flash_completed.txt"), "done");
            log = Run(new string[0], "Check ended (GPU requirement not met)");
            Assert.Contains("Previous completion marker found", log);
            Assert.Contains("Leftover service cleanup: Service EvraTroFlashService stopped and deleted.", log);
            Assert.False(Exists("bios_flash_completed.txt"));
            Assert.Equal("NonExistent", ServiceStatus());
        }

        /// <summary>
        /// Asks the copied service wrapper for its status and returns its output. The exit code is
        /// ignored.
        /// </summary>
        private static string ServiceStatus()
        {
            int exitCode;
            string output;
            ProcessRunner.TryRun(Path.Combine(AppDir, "EvraTroService.exe"), "status", out exitCode, out output);
            return output;
        }
    }
}
