/*
 * Drives a one-window, step-by-step flow for updating the graphics card's BIOS. Each launch reads
 * marker files, saved dual-BIOS state and command-line flags, then takes one of three paths:
 * resume a dual-BIOS flow after the first flash; run the flash in Safe Mode; or run the
 * normal-mode prechecks. The prechecks cover GPU, pending updates, driver version, BIOS config and
 * ROM files, then install the service, write the markers and reboot into Safe Mode. All work runs
 * on the UI thread inside the async Shown handler, and BumpStep and AppendDetail pump messages so
 * the log stays live between blocking calls. The shared fields _step and _biosMode carry the step
 * count and the configured BIOS count across the flow.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvraTro
{
    /// <summary>
    /// Builds its layout in code and starts the whole flow once the window is first shown; nothing
    /// runs until Shown fires.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Command-line arguments passed in at construction; they are only matched
        /// case-insensitively against the fixed flag strings in MainForm_Shown.
        /// </summary>
        private readonly string[] _startupArgs;
        /// <summary>
        /// Read-only multiline log that receives every step and detail line; both helper methods
        /// keep its caret at the end so the newest text stays in view.
        /// </summary>
        private readonly TextBox _log = new TextBox();
        private readonly StatusStrip _statusStrip = new StatusStrip();
        /// <summary>
        /// Spring makes the label take all free width in the status strip, so long step texts are
        /// shown left-aligned rather than cut at a fixed size.
        /// </summary>
        private readonly ToolStripStatusLabel _stepLabel = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        /// <summary>
        /// Running step counter, starting at zero, so the first BumpStep call logs "Step 1"; only
        /// BumpStep increments it, and the countdown loops reuse its current value without
        /// incrementing.
        /// </summary>
        private int _step;
        /// <summary>
        /// Starts as Single and is overwritten by BiosUpdateConfig.TryLoad in the normal-mode path;
        /// the Safe Mode flash path reads its own local mode instead of this field.
        /// </summary>
        private BiosCountMode _biosMode = BiosCountMode.Single;

        public MainForm(string[] startupArgs)
        {
            _startupArgs = startupArgs;

            Text = "AMD IFWI Precheck";
            Width = 760;
            Height = 520;
            MinimumSize = new System.Drawing.Size(480, 360);
            StartPosition = FormStartPosition.CenterScreen;

            // Word wrap is off and both scroll bars are on, so long tool output lines scroll
            // sideways instead of wrapping into the indented detail layout.
            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Both;
            _log.Dock = DockStyle.Fill;
            _log.WordWrap = false;
            _log.Font = System.Drawing.SystemFonts.MessageBoxFont;

            _statusStrip.Items.Add(_stepLabel);
            _statusStrip.Dock = DockStyle.Bottom;
            _statusStrip.SizingGrip = false;

            // The status strip is added after the fill panel; WinForms docks controls in reverse
            // z-order, so the strip claims the bottom edge first and the panel fills what remains.
            // Swapping the two Add calls would let the panel cover the strip.
            var clientPanel = new Panel { Dock = DockStyle.Fill };
            clientPanel.Controls.Add(_log);
            Controls.Add(clientPanel);
            Controls.Add(_statusStrip);

            // The handler runs after the window is visible, so the first log lines appear on
            // screen before any slow check starts.
            Shown += MainForm_Shown;
        }

        /// <summary>
        /// Advances _step, shows "Step N: message" in the status label and appends the same line to
        /// the log. For example, after two earlier calls, BumpStep("Checking") writes "Step 3:
        /// Checking". The step lines are not indented, which sets them apart from AppendDetail
        /// output.
        /// </summary>
        private void BumpStep(string message)
        {
            _step++;
            var line = $"Step {_step}: {message}";
            _stepLabel.Text = line;
            _log.AppendText(line + Environment.NewLine);
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
            // The flow runs long synchronous calls on the UI thread, so DoEvents is needed to
            // repaint the label and log before the next blocking call starts.
            Application.DoEvents();
        }

        /// <summary>
        /// Indents every line of text by two spaces and appends the block to the log. All three
        /// line-break styles are split, so "a\r\nb" becomes "  a" and "  b". An empty string still
        /// yields one element, so AppendDetail("") writes a blank separator line.
        /// </summary>
        private void AppendDetail(string text)
        {
            var sb = new StringBuilder();
            foreach (var line in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                sb.Append("  ").AppendLine(line);
            }
            // The block is built first and appended in one call, so the log is updated once per
            // detail message rather than once per line.
            _log.AppendText(sb.ToString());
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
            Application.DoEvents();
        }

        /// <summary>
        /// Entry point of the whole flow. As an async void handler, any exception escaping it would
        /// reach the UI thread, which is why the full body sits in a try/catch that logs the
        /// message and ends with a final step. Every branch ends with a return or a reboot command.
        /// </summary>
        private async void MainForm_Shown(object sender, EventArgs e)
        {
            // Unsubscribing first ensures the flow is started only once for this form, even if the
            // event were raised again.
            Shown -= MainForm_Shown;

            try
            {
                BumpStep("Application loaded; starting precheck");

                // Yield hands control back to the message loop once before the synchronous checks
                // begin, so the window and first step can settle on screen.
                await Task.Yield();

                // These flags remove one-shot prompt entries that were registered for this launch;
                // the comparison is ordinal and ignores case, so "--SHOW-NOOP" matches too.
                if (_startupArgs.Any(a => string.Equals(a, "--show-noop", StringComparison.OrdinalIgnoreCase)))
                    RunOnceHelper.TryDeleteNoOpReportPrompt();
                if (_startupArgs.Any(a => string.Equals(a, "--show-flash-failed", StringComparison.OrdinalIgnoreCase)))
                    RunOnceHelper.TryDeleteFlashFailedPrompt();

                // A failure report left by an earlier flash is deleted before the dialog opens, so
                // it is shown at most once even if the process ends while the dialog is up. When
                // reading it yields null, the fixed short text is shown instead.
                if (SafeModeHelper.HasFlashFailedReport())
                {
                    var failReport = SafeModeHelper.TryReadFlashFailedReport() ?? "BIOS flash failed.";
                    SafeModeHelper.CleanupFlashFailedReport();
                    EnglishMessageBox.Show(failReport, "BIOS Flash Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Resume path after the first dual-BIOS flash. It runs only when the saved state
                // says Dual and AwaitingHardwareSwitch; any other state, or no state file, ends
                // the run without changes.
                if (_startupArgs.Any(a => string.Equals(a, "--dualbios-prompt", StringComparison.OrdinalIgnoreCase)))
                {
                    var ds = DualBiosStateStore.TryRead();
                    if (ds == null || ds.Mode != BiosCountMode.Dual || ds.Phase != DualBiosPhase.AwaitingHardwareSwitch)
                    {
                        AppendDetail("Dual BIOS prompt argument detected, but state file is missing or state mismatch; exiting.");
                        BumpStep("Check ended (dual BIOS state invalid)");
                        return;
                    }

                    // SelectedTarget can be null in saved state, so generic wording is used for
                    // both side names. With a target, the second side is its opposite from
                    // GetOppositeTarget.
                    var firstSide = ds.SelectedTarget.HasValue
                        ? BiosUpdateConfig.GetDualTargetDisplayName(ds.SelectedTarget.Value)
                        : "first side";
                    var secondSide = ds.SelectedTarget.HasValue
                        ? BiosUpdateConfig.GetDualTargetDisplayName(BiosUpdateConfig.GetOppositeTarget(ds.SelectedTarget.Value))
                        : "the other side";

                    BumpStep("Dual BIOS: confirm whether you flipped the BIOS switch while powered off");
                    AppendDetail($"First ROM flash completed ({firstSide}).");
                    AppendDetail($"Next: flash {secondSide} after flipping the hardware switch.");

                    var answer = EnglishMessageBox.Show(
                        "Please confirm: Have you shut down the PC and toggled the BIOS switch to the other side?\r\n\r\n" +
                        $"Click Yes: Enter Safe Mode to start the second flash ({secondSide}).\r\n" +
                        "Click No: You will be prompted to shut down first before toggling the BIOS switch.",
                        "Dual BIOS: Switch Confirmation",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    // Any answer other than Yes is treated as "switch not flipped yet"; the user
                    // is told to power off first and may shut down now.
                    if (answer != DialogResult.Yes)
                    {
                        BumpStep("Dual BIOS: you must shut down before flipping the hardware switch");
                        AppendDetail("Important: Do not flip the BIOS switch while the system is powered on.");
                        AppendDetail("Please shut down the PC first, then flip the BIOS switch to the other BIOS while powered off.");
                        var shutdownNow = EnglishMessageBox.Show(
                            "Please shut down the PC first, then toggle the BIOS switch to the other side while powered off. (Do not toggle the switch while the power is on.)\r\n\r\n" +
                            "Click OK: Shut down now.\r\n" +
                            "Click Cancel: Do not shut down now. Please shut down manually later. You will be prompted again after the next login.",
                            "Dual BIOS: Shut Down Before Flipping Switch",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Warning);

                        if (shutdownNow == DialogResult.OK)
                        {
                            AppendDetail("User confirmed: shutting down now…");
                            // The next-logon entry is registered before the shutdown is issued, so
                            // the switch prompt comes back after the next sign-in. If registering
                            // fails, the flow stops without shutting down.
                            if (!RunOnceHelper.TrySetRunOnceCurrentExe(out var setOnceMsg))
                            {
                                AppendDetail("✗ " + setOnceMsg);
                                BumpStep("Check ended (unable to set next-logon prompt)");
                                return;
                            }
                            AppendDetail("✓ " + setOnceMsg);
                            try
                            {
                                // /s /t 0 powers off at once, and /c shows the reminder text. A
                                // failure to start the shutdown tool is caught and logged so the
                                // handler still ends with a step line.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "shutdown",
                                    Arguments = "/s /t 0 /c \"Dual BIOS: flip the switch after shutdown, then power on to continue\"",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                });
                            }
                            catch (Exception ex)
                            {
                                AppendDetail("Shutdown failed: " + ex.Message);
                                BumpStep("Check ended (shutdown failed)");
                            }
                            return;
                        }

                        AppendDetail("User chose not to shut down now; please shut down manually, flip the switch while powered off, then power on again.");
                        return;
                    }

                    // The state advances to ReadySecondFlash with one completed step and is saved
                    // before Safe Mode is set up. ExecuteBiosFlashInSafeMode reads this phase to
                    // treat the next flash as the second one.
                    ds.Phase = DualBiosPhase.ReadySecondFlash;
                    ds.CompletedSteps = 1;
                    DualBiosStateStore.Write(ds);

                    // The next-logon entry is removed now that the switch is confirmed, so the
                    // prompt does not appear again after the coming reboot.
                    RunOnceHelper.TryDeleteRunOnceValue();

                    // The same order as the first pass follows: pending marker, then the service
                    // check, then the Safe Mode boot setting, then a countdown and restart. Each
                    // step logs ✗ and stops on failure.
                    if (!SafeModeHelper.SetupSafeModeAutoRun(out var preMarkerMsg))
                    {
                        AppendDetail("✗ " + preMarkerMsg);
                        BumpStep("Check ended (unable to create second Safe Mode pending marker)");
                        return;
                    }
                    AppendDetail("✓ " + preMarkerMsg);

                    // The path can be empty; the executable path is needed to register the
                    // service.
                    var exePath = Application.ExecutablePath;
                    if (string.IsNullOrWhiteSpace(exePath))
                    {
                        AppendDetail("✗ Unable to get program path; cannot verify service.");
                        BumpStep("Check ended (service verification failed)");
                        return;
                    }

                    if (!WindowsServiceInstaller.EnsureInstalledAndStarted(exePath, out var svcMsg))
                    {
                        AppendDetail("✗ " + svcMsg);
                        BumpStep("Check ended (service verification failed)");
                        return;
                    }
                    AppendDetail("✓ " + svcMsg);

                    if (!SafeModeHelper.RebootToSafeMode(out var sm2Msg))
                    {
                        AppendDetail("✗ " + sm2Msg);
                        BumpStep("Check ended (unable to set second Safe Mode)");
                        return;
                    }
                    AppendDetail("✓ " + sm2Msg);

                    BumpStep("Preparing to reboot into Safe Mode (second flash)…");
                    // Ten one-second ticks update only the status label, not the log, so the log
                    // keeps a single "Preparing" line; the restart uses /r /t 0 once the countdown
                    // ends.
                    for (var i = 10; i > 0; i--)
                    {
                        _stepLabel.Text = $"Step {_step}: Preparing to reboot into Safe Mode (second flash) ({i}s)…";
                        Application.DoEvents();
                        await Task.Delay(1000);
                    }
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "shutdown",
                        Arguments = "/r /t 0",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    return;
                }

                // These three checks are read once here and drive the branching below, so later
                // changes to the markers during this run do not change which path is taken.
                var inSafeMode = SafeModeHelper.IsInSafeMode();
                var hasPendingTask = SafeModeHelper.HasPendingSafeModeTask();
                var biosFlashCompleted = SafeModeHelper.IsBiosFlashCompleted();

                // This flag marks a launch through the Safe Mode fallback entry; that entry is
                // removed so it does not launch the program again.
                if (_startupArgs.Any(a => string.Equals(a, "--safemode-ui", StringComparison.OrdinalIgnoreCase)))
                {
                    RunOnceHelper.TryDeleteSafeModeFallback();
                }

                // Safe Mode path: either the flash has already finished and only normal boot must
                // be restored, or a pending marker means the flash runs now. Without a marker
                // nothing is done.
                if (inSafeMode)
                {
                    AppendDetail("✓ Currently in Safe Mode");
                    AppendDetail($"Working directory: {Environment.CurrentDirectory}");
                    AppendDetail($"Pending marker: {(hasPendingTask ? "present" : "absent")}");

                    if (biosFlashCompleted)
                    {
                        AppendDetail("Detected BIOS flash already completed");
                        BumpStep("Restoring normal boot mode…");

                        // Completion state is cleared only after normal boot was restored; if
                        // restoring fails, the state stays as it is and the run ends with an error
                        // step.
                        if (SafeModeHelper.RestoreNormalBoot(out var restoreMsg))
                        {
                            AppendDetail(restoreMsg);
                            FlashRunCleanup.ClearBlockingState("Safe Mode UI: cleared completion state after restore.");
                            AppendDetail("");
                            AppendDetail("=== Done ===");
                            AppendDetail("All operations completed!");
                            AppendDetail("The system will reboot to normal mode.");

                            var result = EnglishMessageBox.Show(
                                "BIOS flash completed!\r\n\r\n" +
                                "The system will reboot to normal mode.\r\n\r\n" +
                                "Reboot now?",
                                "Operation Complete",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Information);

                            if (result == DialogResult.Yes)
                            {
                                BumpStep("Preparing to reboot to normal mode…");
                                await Task.Delay(1000);

                                // /r /t 5 restarts after five seconds with a notice; answering No
                                // leaves the restart to the user.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "shutdown",
                                    Arguments = "/r /t 5 /c \"Restoring normal mode; system will reboot in 5 seconds\"",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                });

                                AppendDetail("System will reboot in 5 seconds...");
                            }
                            else
                            {
                                BumpStep("Check complete (please reboot the PC manually)");
                            }
                        }
                        else
                        {
                            AppendDetail($"✗ {restoreMsg}");
                            BumpStep("Check ended (failed to restore normal mode)");
                        }
                    }
                    else
                    {
                        // Without a pending marker, reaching Safe Mode is treated as not caused by
                        // this program, so nothing is flashed and the boot setting is left as is.
                        if (!hasPendingTask)
                        {
                            AppendDetail("⚠ Running in Safe Mode, but no pending task");
                            AppendDetail("This may be a manual Safe Mode entry; the program will exit");
                            AppendDetail("If you expected an automatic flash: confirm safemode_pending.txt was created in normal mode and that service/whitelist setup succeeded.");
                            BumpStep("Check ended (no pending task)");
                            return;
                        }

                        AppendDetail("Detected pending BIOS flash task");
                        AppendDetail("Skipping prechecks; executing BIOS flash directly");
                        // Prechecks were already done in normal mode before the marker was
                        // written, so this path goes straight to the flash and then returns.
                        await ExecuteBiosFlashInSafeMode();
                    }
                    return;
                }
                else
                {
                    AppendDetail("Currently in normal mode");

                    // A completion marker from an earlier run is cleared so the new precheck
                    // starts from a blank run state; the log text says logs are kept.
                    if (biosFlashCompleted)
                    {
                        AppendDetail("Previous completion marker found; clearing leftover run state (logs are kept). Continuing with a new precheck…");
                        FlashRunCleanup.ClearLeftoverBeforeNewRun("Cleared leftover completion marker before new run.");
                    }

                    // A dual flow counts as active while its phase waits for the switch or for the
                    // second flash; in that case the service is kept.
                    var dualState = DualBiosStateStore.TryRead();
                    var isDualFlashFlowActive = dualState != null
                        && dualState.Mode == BiosCountMode.Dual
                        && (dualState.Phase == DualBiosPhase.AwaitingHardwareSwitch || dualState.Phase == DualBiosPhase.ReadySecondFlash);

                    // Short-circuit order matters: the stop-and-delete call runs only when no
                    // pending marker exists and no dual flow is active, and its message is logged
                    // only when it returns true.
                    if (!hasPendingTask && !isDualFlashFlowActive && WindowsServiceInstaller.TryStopAndDeleteService(out var leftoverSvcMsg))
                    {
                        AppendDetail($"Leftover service cleanup: {leftoverSvcMsg}");
                    }

                    // Series names are joined for display; two series named A and B give the label
                    // "A, B", which appears in the step text and in the failure messages.
                    var gpuSeries = BiosUpdateConfig.LoadGpuSeries(out var gpuSeriesNote);
                    var gpuSeriesLabel = string.Join(", ", gpuSeries.Select(s => s.Name));
                    AppendDetail(gpuSeriesNote);
                    BumpStep($"Detecting supported AMD GPU ({gpuSeriesLabel})…");
                    // When detection fails, an unnamed adapter from the right vendor family can
                    // still pass if the user forces it; any other adapter ends the check.
                    if (!GpuDetector.TryDetectSupported(gpuSeries, out var displayDump, out var isAmdFamily, out var matchedSeries))
                    {
                        AppendDetail($"Result: no clearly identifiable supported AMD GPU ({gpuSeriesLabel}); this BIOS update flow does not apply by default.");
                        if (!string.IsNullOrWhiteSpace(displayDump))
                        {
                            AppendDetail("");
                            AppendDetail("=== Detected display adapter info (for troubleshooting) ===");
                            AppendDetail(displayDump);
                        }
                        if (isAmdFamily)
                        {
                            AppendDetail("");
                            AppendDetail($"An AMD display adapter was detected, but without a driver or with insufficient name/ID info it cannot be confirmed as a supported series ({gpuSeriesLabel}).");
                            AppendDetail("You may choose Force Continue to proceed (at your own risk).");

                            var forceAnswer = EnglishMessageBox.Show(
                                $"An AMD display adapter was detected, but it could not be clearly identified as a supported series ({gpuSeriesLabel}).{Environment.NewLine}{Environment.NewLine}" +
                                $"If you confirm this machine is one of those series, you may force continue.{Environment.NewLine}{Environment.NewLine}" +
                                $"Force continue?",
                                "GPU Model Unconfirmed",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            if (forceAnswer == DialogResult.Yes)
                            {
                                AppendDetail("User chose to force continue.");
                            }
                            else
                            {
                                BumpStep("Check ended (GPU requirement not met)");
                                return;
                            }
                        }
                        else
                        {
                            BumpStep("Check ended (GPU requirement not met)");
                            return;
                        }
                    }

                    // After a forced continue, matchedSeries can be empty, so the series suffix is
                    // left out.
                    AppendDetail(string.IsNullOrWhiteSpace(matchedSeries)
                        ? $"Detected GPU: {displayDump}"
                        : $"Detected GPU: {displayDump} (series: {matchedSeries})");

                    BumpStep("Checking Windows Update status (registry and update service search; please wait)…");
                    // The update query may block for up to 60 seconds, so it runs on the thread
                    // pool. ConfigureAwait(true) brings the continuation back to the UI thread,
                    // where AppendDetail is allowed to touch the controls.
                    var (hasPendingUpdates, updateNotes) = await Task.Run(() =>
                    {
                        var has = WindowsUpdateHelper.HasPendingWindowsUpdateWork(TimeSpan.FromSeconds(60), out var notes);
                        return (has, notes);
                    }).ConfigureAwait(true);

                    if (!string.IsNullOrWhiteSpace(updateNotes))
                    {
                        AppendDetail(updateNotes);
                    }

                    // Pending updates or a required reboot lead to writing a pause of about three
                    // days; if that write fails, the flow stops because the reboots could
                    // otherwise mix with update work.
                    if (hasPendingUpdates)
                    {
                        AppendDetail("Pending Windows updates detected, or the system indicates a reboot is required to finish updates.");

                        BumpStep("Writing Pause Updates setting (~3 days; same registry key as Settings app)…");
                        if (!WindowsUpdateHelper.TryPauseUpdatesForThreeDays(out var pauseErr))
                        {
                            AppendDetail("Unable to write Pause Updates setting. Please run this program as Administrator, or pause updates manually via Settings → Windows Update." + Environment.NewLine + (pauseErr ?? string.Empty));
                            BumpStep("Check ended (pause updates failed)");
                            return;
                        }

                        AppendDetail("Wrote Pause Updates expiry time.");
                    }
                    else
                    {
                        AppendDetail("No priority pending updates detected (or no need to defer updates).");
                    }

                    BumpStep("Reading AMD GPU driver version (Device Manager DriverVersion)…");
                    // Stays null when no driver version can be read, which the gate below treats
                    // the same as a version that is too low.
                    string? driverVersion = null;
                    if (AmdGpuDriverVersion.TryGetAmdDisplayDriverVersion(out var driverVer, out var driverSource, out var driverRegPath))
                    {
                        driverVersion = driverVer;
                        var srcSuffix = string.IsNullOrWhiteSpace(driverSource) ? string.Empty : $" ({driverSource})";
                        AppendDetail($"AMD driver version: {driverVer}{srcSuffix}");
                        if (!string.IsNullOrEmpty(driverRegPath))
                        {
                            AppendDetail($"Source: {driverRegPath}");
                        }
                    }
                    else
                    {
                        AppendDetail("Unable to read AMD GPU driver version from registry; AMD driver may not be installed or the GPU was not recognized correctly.");
                    }

                    // This version is only logged for reference; the gate below tests only the
                    // driver version.
                    if (AmdAdrenalinVersion.TryGetAdrenalinVersion(out var adrenalinDisplay, out var adrenalinSource))
                    {
                        AppendDetail($"AMD Software (Adrenalin) version: {adrenalinDisplay} (for reference only)");
                        if (!string.IsNullOrEmpty(adrenalinSource))
                            AppendDetail($"Adrenalin source: {adrenalinSource}");
                    }

                    BumpStep("Checking whether driver version meets requirement (>= 32.0.23017.1001, Adrenalin 26.1.1)…");
                    // Loops until a non-blank driver version compares greater than or equal to the
                    // minimum. Each pass shows the requirement dialog; only Retry re-reads both
                    // versions, and any other result ends the check.
                    while (!(driverVersion != null
                        && !string.IsNullOrWhiteSpace(driverVersion)
                        && AmdGpuDriverVersion.IsVersionGreaterOrEqual(driverVersion, "32.0.23017.1001")))
                    {
                        if (!string.IsNullOrWhiteSpace(driverVersion))
                        {
                            AppendDetail($"Current driver version {driverVersion} is below required 32.0.23017.1001 (Adrenalin 26.1.1).");
                        }
                        else
                        {
                            AppendDetail("AMD driver not detected; please install Adrenalin 26.1.1 or newer manually (driver version >= 32.0.23017.1001).");
                        }

                        BumpStep("Driver version does not meet requirement — install manually, then Retry Check or Cancel");
                        AppendDetail("Please install the required AMD driver yourself, then click Retry Check, or Cancel to quit.");
                        AppendDetail("Driver download: https://www.amd.com/en/support");

                        var driverResult = DriverRequirementDialog.Show(this, "26.1.1");
                        if (driverResult != DialogResult.Retry)
                        {
                            AppendDetail("User chose to exit because the driver version requirement was not met.");
                            BumpStep("Check ended (driver version requirement not met)");
                            return;
                        }

                        BumpStep("Re-checking AMD GPU driver version…");
                        // A short pause before re-reading, after the user returns from installing
                        // the driver.
                        await Task.Delay(500);

                        // Reset before each re-read so a failed read leaves null rather than the
                        // previous, too-low version.
                        driverVersion = null;
                        if (AmdGpuDriverVersion.TryGetAmdDisplayDriverVersion(out driverVer, out driverSource, out driverRegPath))
                        {
                            driverVersion = driverVer;
                            var srcSuffix = string.IsNullOrWhiteSpace(driverSource) ? string.Empty : $" ({driverSource})";
                            AppendDetail($"AMD driver version: {driverVer}{srcSuffix}");
                            if (!string.IsNullOrEmpty(driverRegPath))
                                AppendDetail($"Source: {driverRegPath}");
                        }
                        else
                        {
                            AppendDetail("Unable to read AMD GPU driver version from registry.");
                        }

                        if (AmdAdrenalinVersion.TryGetAdrenalinVersion(out adrenalinDisplay, out adrenalinSource))
                        {
                            AppendDetail($"AMD Software (Adrenalin) version: {adrenalinDisplay} (for reference only)");
                            if (!string.IsNullOrEmpty(adrenalinSource))
                                AppendDetail($"Adrenalin source: {adrenalinSource}");
                        }
                    }

                    AppendDetail($"Current driver version {driverVersion} meets requirement (>= 32.0.23017.1001)");

                    BumpStep("Reading BIOS config (BIOS\\bios_config.ini)…");
                    // The loaded mode is written straight into _biosMode; every later normal-mode
                    // step, including the state record written below, uses this field.
                    if (!BiosUpdateConfig.TryLoad(out _biosMode, out var biosCfgNote))
                    {
                        AppendDetail(biosCfgNote ?? "Failed to read BIOS config.");
                        BumpStep("Check ended (BIOS config error)");
                        return;
                    }

                    AppendDetail(_biosMode == BiosCountMode.Dual
                        ? "BIOS_COUNT=2: dual BIOS mode (user selects OC or Silent)"
                        : "BIOS_COUNT=1: single BIOS mode (flash.rom)");

                    BumpStep("Checking BIOS flash files…");
                    // The set of ROM files checked depends on the mode: one ROM in single mode,
                    // one ROM per side in dual mode, as the hint messages below list.
                    if (!BiosUpdateConfig.CheckRomFilesExist(_biosMode, out var flashNote))
                    {
                        AppendDetail(flashNote);
                        AppendDetail(_biosMode == BiosCountMode.Dual
                            ? "Please place amdvbflash.exe, oc.rom, and silent.rom in the BIOS folder, and confirm BIOS\\bios_config.ini."
                            : "Please place amdvbflash.exe and flash.rom in the BIOS folder, and confirm BIOS\\bios_config.ini.");
                        BumpStep("Check ended (BIOS flash files not found)");
                        return;
                    }

                    AppendDetail(flashNote);

                    BumpStep("Preparing to switch to Safe Mode for BIOS flash…");
                    AppendDetail("⚠ Important: BIOS flash must be performed in Safe Mode");
                    AppendDetail("The program will automatically:");
                    AppendDetail("  1. Install/start the Windows Service and register the Safe Mode whitelist (SafeBoot)");
                    AppendDetail("  2. Set next boot to Safe Mode");
                    AppendDetail("  3. Reboot the PC into Safe Mode");
                    AppendDetail("  4. Have the service run BIOS flash automatically in Safe Mode (does not depend on user logon)");
                    AppendDetail(_biosMode == BiosCountMode.Dual
                        ? "  5. (Dual BIOS) User confirms current switch (OC/Silent) → first flash → shut down & flip switch → second flash of the other side"
                        : "  5. Restore normal boot after flash completes");
                    AppendDetail("");

                    // Stays null in single mode. In dual mode the user must pick the current
                    // switch position before the confirmation dialog, which uses .Value only in
                    // its dual branch, where it is set.
                    DualBiosTarget? chosenDualTarget = null;
                    if (_biosMode == BiosCountMode.Dual)
                    {
                        BumpStep("Dual BIOS: confirm current BIOS Switch position (OC / Silent)…");
                        if (!DualBiosSelectionDialog.TrySelect(this, out var pick))
                        {
                            AppendDetail("User cancelled dual-BIOS selection.");
                            BumpStep("Check ended (user cancelled)");
                            return;
                        }

                        chosenDualTarget = pick;
                        // The chosen position names the first ROM to flash, and its opposite names
                        // the ROM for the second flash after the switch is flipped.
                        AppendDetail($"User selected current position: {BiosUpdateConfig.GetDualTargetDisplayName(pick)} → first flash {BiosUpdateConfig.GetRomFileName(BiosCountMode.Dual, pick)}");
                        AppendDetail($"After first flash, you will be prompted to shut down, flip the switch, then flash {BiosUpdateConfig.GetRomFileName(BiosCountMode.Dual, BiosUpdateConfig.GetOppositeTarget(pick))}");
                    }

                    // The dialog text is picked by mode; only Yes continues, and every other
                    // answer ends the check without touching the boot setup.
                    var confirmResult = EnglishMessageBox.Show(
                        "Driver check completed!\r\n\r\n" +
                        "Next, BIOS flash must be performed in Safe Mode.\r\n\r\n" +
                        (_biosMode == BiosCountMode.Dual
                            ? "(Dual BIOS) Flow:\r\n" +
                            "1) Confirm the current BIOS Switch position (OC or Silent) — do not flip yet\r\n" +
                            "2) Enter Safe Mode and flash the matching ROM (" + BiosUpdateConfig.GetRomFileName(BiosCountMode.Dual, chosenDualTarget) + ")\r\n" +
                            "3) Return to normal mode, shut down the system, and then toggle the BIOS switch to the other side.\r\n" +
                            "4) Power on the system, and enter safe mode again to flash the other Rom (" + BiosUpdateConfig.GetRomFileName(BiosCountMode.Dual, BiosUpdateConfig.GetOppositeTarget(chosenDualTarget!.Value)) + ").\r\n" +
                            "5) After updating both BIOS images, the system will automatically return to normal mode.\r\n\r\n"
                            : "The program will automatically:\r\n" +
                              "1. Reboot into Safe Mode\r\n" +
                              "2. Run BIOS flash automatically in Safe Mode\r\n" +
                              "3. Restore normal boot when done\r\n\r\n") +
                        "Continue?",
                        "Prepare to Switch to Safe Mode",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (confirmResult != DialogResult.Yes)
                    {
                        AppendDetail("User cancelled the operation");
                        BumpStep("Check ended (user cancelled)");
                        return;
                    }

                    // The service is registered against this executable's path, so an empty path
                    // stops the flow before anything is installed.
                    var exePath = Application.ExecutablePath;
                    if (string.IsNullOrWhiteSpace(exePath))
                    {
                        AppendDetail("✗ Unable to get program path; cannot install service.");
                        BumpStep("Check ended (service install failed)");
                        return;
                    }

                    // The service is verified before the run state is cleared and the marker is
                    // written; a failure here leaves the previous state in place.
                    if (!WindowsServiceInstaller.EnsureInstalledAndStarted(exePath, out var svcMsg))
                    {
                        AppendDetail("✗ " + svcMsg);
                        AppendDetail("Please confirm the program is running as Administrator.");
                        BumpStep("Check ended (service install failed)");
                        return;
                    }
                    AppendDetail("✓ " + svcMsg);

                    // Runs after the service check and before the pending marker and the state
                    // record for this run are written.
                    FlashRunCleanup.ClearLeftoverBeforeNewRun("Starting new BIOS flash run; cleared leftover run state.");

                    if (!SafeModeHelper.SetupSafeModeAutoRun(out var markerMsg))
                    {
                        AppendDetail("✗ " + markerMsg);
                        AppendDetail("Please confirm the program is running as Administrator");
                        BumpStep("Check ended (failed to set up Safe Mode)");
                        return;
                    }
                    AppendDetail("✓ " + markerMsg);

                    // A fresh state record is saved for both modes: phase None, zero completed
                    // steps, and the chosen target, which is null in single mode. The Safe Mode
                    // flash reads it to pick the ROM.
                    DualBiosStateStore.Write(new DualBiosState
                    {
                        Mode = _biosMode,
                        Phase = DualBiosPhase.None,
                        CompletedSteps = 0,
                        SelectedTarget = chosenDualTarget
                    });

                    // If the Safe Mode boot setting cannot be written, the markers are removed so
                    // a later boot does not find a pending flash without having been set up for
                    // it.
                    if (!SafeModeHelper.RebootToSafeMode(out var rebootMsg))
                    {
                        AppendDetail("✗ " + rebootMsg);
                        AppendDetail("Please confirm the program is running as Administrator");
                        SafeModeHelper.CleanupMarkers();
                        BumpStep("Check ended (failed to set up Safe Mode)");
                        return;
                    }
                    AppendDetail("✓ " + rebootMsg);

                    AppendDetail("");
                    AppendDetail("=== Preparing to reboot ===");
                    AppendDetail("The system will reboot into Safe Mode in 10 seconds");
                    AppendDetail("After reboot, the program will run automatically and perform BIOS flash");
                    AppendDetail("Do not close or interfere manually");

                    BumpStep("Preparing to reboot into Safe Mode…");
                    // Same ten-second countdown as the dual resume path, shown only in the status
                    // label before the immediate restart.
                    for (var i = 10; i > 0; i--)
                    {
                        _stepLabel.Text = $"Step {_step}: Preparing to reboot into Safe Mode ({i}s)…";
                        Application.DoEvents();
                        await Task.Delay(1000);
                    }

                    // Trigger reboot
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "shutdown",
                        Arguments = "/r /t 0",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });

                    AppendDetail("Rebooting...");
                }

                // Reached only after the normal-mode path issued its restart, because every other
                // branch returns earlier.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                AppendDetail("Program version: " + version);
                BumpStep("Check complete (all items processed)");
            }
            catch (Exception ex)
            {
                // Exceptions from any step end up here; they are logged and the run ends, and this
                // handler does not change the boot configuration.
                AppendDetail("An error occurred: " + ex.Message);
                BumpStep("Check ended (exception)");
            }
        }

        /// <summary>
        /// Runs the flash while in Safe Mode. It loads the config, picks the ROM from mode and
        /// saved dual state, checks the files, takes a lock and then runs the flash tool off the UI
        /// thread. A verified first dual flash hands off to normal mode for the hardware switch;
        /// every other outcome cleans the markers and restores normal boot. Early failures and
        /// exceptions also clean the markers and restore normal boot so the machine does not keep
        /// returning to Safe Mode.
        /// </summary>
        private async Task ExecuteBiosFlashInSafeMode()
        {
            try
            {
                BumpStep("Reading BIOS config (BIOS\\bios_config.ini)…");
                // A local mode is loaded here and the _biosMode field is not used, since in Safe
                // Mode the normal-mode prechecks that set the field did not run.
                if (!BiosUpdateConfig.TryLoad(out var biosMode, out var biosCfgNote))
                {
                    AppendDetail(biosCfgNote ?? "Failed to read BIOS config.");
                    BumpStep("Check ended (BIOS config error)");
                    SafeModeHelper.CleanupMarkers();
                    SafeModeHelper.RestoreNormalBoot(out _);
                    return;
                }

                var dualState = DualBiosStateStore.TryRead();
                // True only in dual mode when the saved phase is ReadySecondFlash, as set by the
                // dual resume path after the switch was confirmed.
                var isSecondFlashStep = biosMode == BiosCountMode.Dual
                    && dualState != null
                    && dualState.Phase == DualBiosPhase.ReadySecondFlash;

                string romFile;
                if (biosMode == BiosCountMode.Dual)
                {
                    // The ROM for a dual flash comes from the saved state; without a resolvable
                    // target the flash cannot start, so the run is unwound to normal boot.
                    if (!BiosUpdateConfig.TryResolveDualRom(dualState, out romFile, out var resolvedTarget, out var dualErr))
                    {
                        AppendDetail(dualErr ?? "Dual BIOS target missing.");
                        BumpStep("Check ended (dual BIOS target missing)");
                        SafeModeHelper.CleanupMarkers();
                        SafeModeHelper.RestoreNormalBoot(out _);
                        return;
                    }

                    AppendDetail((isSecondFlashStep ? "Dual BIOS second flash: " : "Dual BIOS first flash: ")
                        + BiosUpdateConfig.GetDualTargetDisplayName(resolvedTarget)
                        + " → " + romFile);
                }
                else
                {
                    // Single mode has one ROM, so the enum's default target is passed to satisfy
                    // the signature.
                    romFile = BiosUpdateConfig.GetRomFileName(biosMode, default(DualBiosTarget));
                }

                BumpStep("Checking BIOS flash files…");
                // Files are checked again in Safe Mode, since the normal-mode check ran before the
                // reboot.
                if (!BiosFlasher.CheckBiosFilesForRom(romFile, out var flashNote))
                {
                    AppendDetail(flashNote);
                    AppendDetail("Please confirm the BIOS folder contents match the BIOS_COUNT setting.");
                    BumpStep("Check ended (BIOS flash files not found)");
                    SafeModeHelper.CleanupMarkers();
                    SafeModeHelper.RestoreNormalBoot(out _);
                    return;
                }

                AppendDetail(flashNote);
                BumpStep($"Starting BIOS flash: {romFile} (do not close the program or power off)…");
                AppendDetail("⚠ Warning: Do not close the program, power off, or reboot during BIOS flash!");
                AppendDetail("Currently in Safe Mode — the best environment for flashing BIOS");
                AppendDetail("");

                // Guards against a second flash running at the same time; on failure this run
                // returns without touching the markers or the boot mode.
                if (!SafeModeHelper.TryAcquireFlashLock(out var flashLockStream, out var flashLockMsg))
                {
                    AppendDetail(flashLockMsg);
                    BumpStep("Check ended (flash already in progress)");
                    return;
                }

                try
                {
                    // The flash tool runs on the thread pool so the UI stays responsive; the
                    // ROM-match flag from FlashBios is not used here.
                    var (success, verified, flashResult, flashOutput) = await Task.Run(() =>
                    {
                        var ok = BiosFlasher.FlashBios(romFile, out var result, out var output, out var verifiedFlash, out var expectedRomMatched);
                        return (ok, verifiedFlash, result, output);
                    });

                    // The result line is always logged; the raw tool output follows only when it
                    // is not blank.
                    AppendDetail(flashResult);
                    if (!string.IsNullOrWhiteSpace(flashOutput))
                    {
                        AppendDetail("=== BIOS flash detailed log ===");
                        AppendDetail(flashOutput);
                    }

                    // Failure path: the markers are cleared first so the next boot does not retry
                    // the flash, then normal boot is restored.
                    if (!success)
                    {
                        AppendDetail("✗ BIOS flash failed");
                        AppendDetail("Please try the following:");
                        AppendDetail("1. Check that the BIOS file is correct");
                        AppendDetail("2. Confirm the GPU model matches the BIOS file");
                        AppendDetail("3. Contact after-sales support");
                        AppendDetail("");

                        AppendDetail("The program will restore normal boot mode");
                        BumpStep("Restoring normal boot mode…");

                        SafeModeHelper.CleanupMarkers();

                        // A restart is offered only when restoring normal boot worked; otherwise
                        // the manual bcdedit command is shown, since a restart would land in Safe
                        // Mode again.
                        if (SafeModeHelper.RestoreNormalBoot(out var restoreMsg))
                        {
                            AppendDetail($"✓ {restoreMsg}");
                            var rebootAnswer = EnglishMessageBox.Show(
                                "BIOS flash failed!\r\n\r\n" +
                                "The system will reboot to normal mode.\r\n\r\n" +
                                "Please check the error log and contact after-sales support.\r\n\r\n" +
                                "Reboot now?",
                                "BIOS Flash Failed",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Error);

                            if (rebootAnswer == DialogResult.Yes)
                            {
                                BumpStep("Preparing to reboot to normal mode…");
                                await Task.Delay(1000);

                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "shutdown",
                                    Arguments = "/r /t 5",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                });
                            }
                        }
                        else
                        {
                            AppendDetail($"✗ {restoreMsg}");
                            AppendDetail("Please run manually: bcdedit /deletevalue {current} safeboot");
                        }

                        BumpStep("Check ended (BIOS flash failed)");
                        return;
                    }

                    AppendDetail(verified ? "✓ BIOS flash completed successfully (verified)" : "⚠ BIOS flash command finished, but success could not be verified (please confirm BIOS version)");
                    AppendDetail("");

                    // Only a verified first dual flash takes this branch. It saves
                    // AwaitingHardwareSwitch with one completed step and the same target, clears
                    // the markers, restores normal boot, removes the Safe Mode whitelist entry and
                    // registers the next-logon prompt that resumes the flow.
                    if (verified && biosMode == BiosCountMode.Dual && !isSecondFlashStep)
                    {
                        DualBiosStateStore.Write(new DualBiosState
                        {
                            Mode = BiosCountMode.Dual,
                            Phase = DualBiosPhase.AwaitingHardwareSwitch,
                            CompletedSteps = 1,
                            SelectedTarget = dualState?.SelectedTarget
                        });

                        SafeModeHelper.CleanupMarkers();

                        SafeModeHelper.RestoreNormalBoot(out var normalBootMsg1);
                        AppendDetail(normalBootMsg1);

                        WindowsServiceInstaller.TryUnregisterSafeBootWhitelist(out _);

                        // If the next-logon entry cannot be set, the run ends before the shutdown
                        // dialog, because without it the prompt would not come back.
                        if (!RunOnceHelper.TrySetRunOnceCurrentExe(out var setOnceMsg))
                        {
                            AppendDetail("✗ " + setOnceMsg);
                            BumpStep("Check ended (unable to set post-normal-mode prompt)");
                            return;
                        }
                        AppendDetail("✓ " + setOnceMsg);

                        BumpStep("Dual BIOS: first flash complete; shut down before flipping the hardware switch");

                        var shutdownNow = EnglishMessageBox.Show(
                            "Please shut down the PC first, then toggle the BIOS switch to the other side while powered off. (Do not toggle the switch while the power is on.)\r\n\r\n" +
                            "Click OK: Shut down now.\r\n" +
                            "Click Cancel: Do not shut down now. Please shut down manually later. You will be prompted again after the next login.",
                            "Dual BIOS: Shut Down Before Flipping Switch",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Warning);

                        if (shutdownNow == DialogResult.OK)
                        {
                            // The OK branch registers the next-logon entry again right before
                            // issuing the shutdown.
                            if (!RunOnceHelper.TrySetRunOnceCurrentExe(out var setOnceMsg2))
                            {
                                AppendDetail("✗ " + setOnceMsg2);
                                BumpStep("Check ended (unable to set next-logon prompt)");
                                return;
                            }
                            AppendDetail("✓ " + setOnceMsg2);
                            try
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = "shutdown",
                                    Arguments = "/s /t 0 /c \"Dual BIOS: flip the switch after shutdown, then power on to continue\"",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                });
                            }
                            catch (Exception shutdownEx)
                            {
                                AppendDetail("Shutdown failed: " + shutdownEx.Message);
                                BumpStep("Check ended (shutdown failed)");
                            }
                        }
                        else
                        {
                            AppendDetail("User chose not to shut down now; please shut down manually, flip the switch while powered off, then power on again.");
                        }

                        return;
                    }

                    // Only a verified flash writes a history line and clears the blocking state;
                    // an unverified but successful run still clears the markers and restores
                    // normal boot below.
                    if (verified)
                    {
                        // The history text is picked by mode and step: dual mode with
                        // isSecondFlashStep writes "both sides", and single mode writes the
                        // single-flash line.
                        FlashRunCleanup.AppendHistory(
                            biosMode == BiosCountMode.Dual && isSecondFlashStep
                                ? "Dual BIOS flash completed (both sides)."
                                : biosMode == BiosCountMode.Dual
                                    ? "Dual BIOS first flash path unexpected at finalization."
                                    : "Single BIOS flash completed.");
                        FlashRunCleanup.ClearBlockingState();
                    }

                    // Markers are cleared before normal boot is restored, so the service finds no
                    // pending task on the next boot.
                    SafeModeHelper.CleanupMarkers();

                    BumpStep("Restoring normal boot mode…");
                    // If restoring fails, the run still reports completion but shows the bcdedit
                    // command to run by hand.
                    if (SafeModeHelper.RestoreNormalBoot(out var normalBootMsg))
                    {
                        AppendDetail($"✓ {normalBootMsg}");
                    }
                    else
                    {
                        AppendDetail($"⚠ {normalBootMsg}");
                        AppendDetail("Please run manually: bcdedit /deletevalue {current} safeboot");
                    }

                    AppendDetail("");
                    AppendDetail("=== Done ===");
                    AppendDetail("BIOS flash completed successfully!");
                    AppendDetail("The system will reboot to normal mode");
                    AppendDetail("The new BIOS settings will take effect after reboot");

                    var result = EnglishMessageBox.Show(
                        "BIOS flash completed successfully!\r\n\r\n" +
                        "The system will reboot to normal mode.\r\n\r\n" +
                        "The new BIOS settings will take effect after reboot.\r\n\r\n" +
                        "Reboot now?",
                        "BIOS Flash Complete",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    // Yes issues a restart with a five-second delay and a notice; No leaves the
                    // restart to the user.
                    if (result == DialogResult.Yes)
                    {
                        AppendDetail("User chose to reboot the PC now...");
                        BumpStep("Preparing to reboot to normal mode…");

                        await Task.Delay(1000);

                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "shutdown",
                            Arguments = "/r /t 5 /c \"BIOS flash complete; system will reboot to normal mode in 5 seconds\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });

                        AppendDetail("System will reboot in 5 seconds...");
                    }
                    else
                    {
                        AppendDetail("User chose to reboot the PC manually later");
                        BumpStep("Check complete (please reboot the PC manually)");
                    }
                }
                finally
                {
                    // The lock stream is released on every exit from the inner block, including
                    // the failure and dual hand-off returns.
                    flashLockStream?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the flash: the message is logged, the markers are cleared and
                // normal boot is restored, with the restore result ignored.
                AppendDetail("An error occurred: " + ex.Message);
                BumpStep("Check ended (exception)");
                SafeModeHelper.CleanupMarkers();
                SafeModeHelper.RestoreNormalBoot(out _);
            }
        }
    }
}
