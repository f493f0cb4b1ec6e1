using System;
using System.IO;

namespace EvraTro
{
    /// <summary>
    /// Safe Mode detection, the boot setting (bcdedit) and the marker files that carry a flash
    /// across the reboot. The files live beside the program, like FlashRunCleanup's.
    /// </summary>
    internal static class SafeModeHelper
    {
        private const string PendingMarkerFileName = "safemode_pending.txt";
        private const string CompletionMarkerFileName = "bios_flash_completed.txt";
        private const string FlashFailedReportFileName = "bios_flash_failed.txt";
        private const string FlashLockFileName = "bios_flash.lock";

        /// <summary>Windows sets SAFEBOOT_OPTION (MINIMAL or NETWORK) for processes in Safe Mode.</summary>
        public static bool IsInSafeMode()
        {
            return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SAFEBOOT_OPTION"));
        }

        public static bool HasPendingSafeModeTask()
        {
            return File.Exists(PathOf(PendingMarkerFileName));
        }

        public static bool IsBiosFlashCompleted()
        {
            return File.Exists(PathOf(CompletionMarkerFileName));
        }

        public static bool HasFlashFailedReport()
        {
            return File.Exists(PathOf(FlashFailedReportFileName));
        }

        /// <summary>Null when the report cannot be read or is empty.</summary>
        public static string TryReadFlashFailedReport()
        {
            try
            {
                string text = File.ReadAllText(PathOf(FlashFailedReportFileName)).Trim();
                return text.Length == 0 ? null : text;
            }
            catch
            {
                return null;
            }
        }

        public static void CleanupFlashFailedReport()
        {
            FlashRunCleanup.TryDeleteFile(FlashFailedReportFileName);
        }

        /// <summary>
        /// Writes the pending marker and the Safe Mode RunOnce fallback that starts the program
        /// with --safemode-ui.
        /// </summary>
        public static bool SetupSafeModeAutoRun(out string message)
        {
            string path = PathOf(PendingMarkerFileName);
            try
            {
                File.WriteAllText(path, string.Format("BIOS flash pending since {0:O}", DateTime.Now));
            }
            catch (Exception ex)
            {
                message = "Unable to create Safe Mode pending marker " + path + ": " + ex.Message;
                return false;
            }
            string runOnceMessage;
            if (!RunOnceHelper.TrySetSafeModeFallback(out runOnceMessage))
            {
                FlashRunCleanup.TryDeleteFile(PendingMarkerFileName);
                message = runOnceMessage;
                return false;
            }
            message = "Created Safe Mode pending marker: " + path + "\r\n" + runOnceMessage;
            return true;
        }

        /// <summary>Sets the next boot to Safe Mode; the restart itself is up to the caller.</summary>
        public static bool RebootToSafeMode(out string message)
        {
            return RunBcdedit("/set {current} safeboot minimal", "Next boot set to Safe Mode (safeboot minimal)", out message);
        }

        public static bool RestoreNormalBoot(out string message)
        {
            return RunBcdedit("/deletevalue {current} safeboot", "Normal boot restored (safeboot removed)", out message);
        }

        /// <summary>Removes the pending marker and the Safe Mode fallback; the completion marker stays.</summary>
        public static void CleanupMarkers()
        {
            FlashRunCleanup.TryDeleteFile(PendingMarkerFileName);
            RunOnceHelper.TryDeleteSafeModeFallback();
        }

        public static void CleanupCompletionMarker()
        {
            FlashRunCleanup.TryDeleteFile(CompletionMarkerFileName);
        }

        /// <summary>
        /// Opens the lock file with FileShare.None; the caller disposes the stream to release it.
        /// A second holder gets false.
        /// </summary>
        public static bool TryAcquireFlashLock(out FileStream lockStream, out string message)
        {
            string path = PathOf(FlashLockFileName);
            try
            {
                lockStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                message = "Acquired flash lock: " + path;
                return true;
            }
            catch (Exception ex)
            {
                lockStream = null;
                message = "Another BIOS flash holds the flash lock (" + path + "): " + ex.Message;
                return false;
            }
        }

        private static bool RunBcdedit(string arguments, string successMessage, out string message)
        {
            int exitCode;
            string output;
            bool ok = ProcessRunner.TryRun("bcdedit", arguments, out exitCode, out output) && exitCode == 0;
            message = ok ? successMessage : "bcdedit " + arguments + " failed (exit code " + exitCode + "): " + output;
            return ok;
        }

        private static string PathOf(string fileName)
        {
            return Path.Combine(AppContext.BaseDirectory, fileName);
        }
    }
}
