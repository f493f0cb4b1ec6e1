using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace EvraTro
{
    /// <summary>
    /// The Windows service that starts the flash in Safe Mode. It is hosted by WinSW: the WinSW
    /// executable, renamed to WrapperFileName, sits beside this program and reads the XML file of
    /// the same name, which is written here.
    /// </summary>
    internal static class WindowsServiceInstaller
    {
        public const string ServiceId = "EvraTroFlashService";
        public const string WrapperFileName = "EvraTroService.exe";
        private const string SafeBootMinimalKeyPath = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Minimal\" + ServiceId;

        /// <summary>
        /// Installs the service wrapping exePath when it is missing, starts it, and registers it in
        /// the Safe Mode whitelist so Windows starts it in Safe Mode.
        /// </summary>
        public static bool EnsureInstalledAndStarted(string exePath, out string message)
        {
            string wrapper;
            if (!TryFindWrapper(out wrapper, out message))
                return false;
            try
            {
                // The XML is rewritten on every call, so a changed exePath is picked up. It is
                // written before any wrapper command runs, because WinSW reads it for status,
                // install and start.
                File.WriteAllText(Path.ChangeExtension(wrapper, ".xml"),
                    "<service>\r\n" +
                    "  <id>" + ServiceId + "</id>\r\n" +
                    "  <name>EvraTro BIOS Flash Service</name>\r\n" +
                    "  <description>Starts the GPU BIOS flash in Safe Mode.</description>\r\n" +
                    "  <executable>" + SecurityElement.Escape(exePath) + "</executable>\r\n" +
                    "  <arguments>" + Program.ServiceArgument + "</arguments>\r\n" +
                    "  <startmode>Automatic</startmode>\r\n" +
                    "</service>\r\n");
            }
            catch (Exception ex)
            {
                message = "Unable to write the service configuration: " + ex.Message;
                return false;
            }
            string status;
            // The status output is matched by substring. "NonExistent" means not installed, and
            // any output without "Started" leads to a start.
            if (!TryWrapper(wrapper, "status", out status, out message))
                return false;
            // Install runs only for a missing service, so calling this again does not fail on an
            // existing one.
            if (status.IndexOf("NonExistent", StringComparison.OrdinalIgnoreCase) >= 0
                && !TryWrapper(wrapper, "install", out _, out message))
                return false;
            if (status.IndexOf("Started", StringComparison.OrdinalIgnoreCase) < 0
                && !TryWrapper(wrapper, "start", out _, out message))
                return false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SafeBootMinimalKeyPath))
                {
                    // The default value "Service" under SafeBoot\Minimal lets Windows start this
                    // service in minimal Safe Mode. It is written after start, so a failure here
                    // returns false while the service is already running.
                    key.SetValue(string.Empty, "Service", RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                message = "Service started, but the Safe Mode whitelist could not be written: " + ex.Message;
                return false;
            }
            message = "Service " + ServiceId + " installed and started (" + exePath + "); Safe Mode whitelist registered";
            return true;
        }

        public static bool TryUnregisterSafeBootWhitelist(out string message)
        {
            try
            {
                // With false, a missing key is not an error, so removing twice succeeds.
                Registry.LocalMachine.DeleteSubKeyTree(SafeBootMinimalKeyPath, false);
                message = "Safe Mode whitelist removed for " + ServiceId;
                return true;
            }
            catch (Exception ex)
            {
                message = "Unable to remove the Safe Mode whitelist: " + ex.Message;
                return false;
            }
        }

        /// <summary>Stops and uninstalls the service; a service that is not installed is not an error.</summary>
        public static bool TryStopAndDeleteService(out string message)
        {
            string wrapper;
            string status;
            if (!TryFindWrapper(out wrapper, out message) || !TryWrapper(wrapper, "status", out status, out message))
                return false;
            string whitelistMessage;
            // The whitelist is removed before any stop or uninstall, whatever the status. After
            // the wrapper commands succeed, the result depends only on this removal.
            bool whitelistRemoved = TryUnregisterSafeBootWhitelist(out whitelistMessage);
            if (status.IndexOf("NonExistent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message = "Service " + ServiceId + " is not installed. " + whitelistMessage;
                return whitelistRemoved;
            }
            // Only a started service is stopped. An installed but stopped one goes straight to
            // uninstall.
            if (status.IndexOf("Started", StringComparison.OrdinalIgnoreCase) >= 0
                && !TryWrapper(wrapper, "stop", out _, out message))
                return false;
            if (!TryWrapper(wrapper, "uninstall", out _, out message))
                return false;
            message = "Service " + ServiceId + " stopped and deleted. " + whitelistMessage;
            return whitelistRemoved;
        }

        private static bool TryFindWrapper(out string wrapper, out string message)
        {
            // This is the program's own folder, not the working directory, so the wrapper is found
            // wherever the process was started from.
            wrapper = Path.Combine(AppContext.BaseDirectory, WrapperFileName);
            message = File.Exists(wrapper)
                ? null
                : "WinSW service wrapper not found: " + wrapper + " (place WinSW beside the program as " + WrapperFileName + ")";
            return message == null;
        }

        private static bool TryWrapper(string wrapper, string command, out string output, out string message)
        {
            int exitCode;
            // Any nonzero exit counts as failure. The message carries the wrapper's output.
            bool ok = ProcessRunner.TryRun(wrapper, command, out exitCode, out output) && exitCode == 0;
            message = ok ? null : "Service " + command + " failed (exit code " + exitCode + "): " + output;
            return ok;
        }
    }
}
