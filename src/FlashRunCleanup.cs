/*
 * Resets on-disk markers between flash runs and keeps a timestamped history log beside the
 * executable. The light reset clears dual-BIOS state, the completion marker and two files. The
 * full reset also calls the marker cleanup and stops and deletes the service, recording the
 * outcome in the history. Every file step here swallows its own errors, so a cleanup never throws
 * from these helpers.
 */
using System;
using System.IO;

namespace EvraTro
{
    internal static class FlashRunCleanup
    {
        private const string HistoryLogFileName = "precheck_history.log";

        /// <summary>
        /// Each entry starts with the local time in round-trip "O" format. Write errors are
        /// ignored, so logging can never break the caller.
        /// </summary>
        public static void AppendHistory(string line)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, HistoryLogFileName),
                    string.Format("[{0:O}] {1}{2}", DateTime.Now, line, Environment.NewLine));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears lock/resume markers before a fresh normal run.
        /// Does not stop or delete the Windows service.
        /// </summary>
        public static void ClearLeftoverBeforeNewRun(string historyNote = null)
        {
            if (!string.IsNullOrWhiteSpace(historyNote))
                AppendHistory(historyNote);
            DualBiosStateStore.Clear();
            SafeModeHelper.CleanupCompletionMarker();
            TryDeleteFile("bios_flash.lock");
            TryDeleteFile("bios_noop_report.txt");
        }

        /// <summary>
        /// Full reset (including WinSW service). Use only when recovering from a stuck silent session or abort path.
        /// </summary>
        public static void ClearBlockingState(string historyNote = null)
        {
            if (!string.IsNullOrWhiteSpace(historyNote))
                AppendHistory(historyNote);
            DualBiosStateStore.Clear();
            SafeModeHelper.CleanupMarkers();
            SafeModeHelper.CleanupCompletionMarker();
            TryDeleteFile("bios_flash.lock");
            TryDeleteFile("bios_noop_report.txt");
            string serviceError;
            // The text returned in serviceError is written to history either way, with a warning
            // prefix only when the call fails.
            if (WindowsServiceInstaller.TryStopAndDeleteService(out serviceError))
            {
                AppendHistory(serviceError);
            }
            else
            {
                AppendHistory("Service cleanup warning: " + serviceError);
            }
        }

        /// <summary>
        /// fileName is taken relative to the executable's folder, not the working directory. A
        /// missing file does nothing, and delete errors are swallowed.
        /// </summary>
        public static void TryDeleteFile(string fileName)
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, fileName);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
