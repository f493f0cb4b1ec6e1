using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvraTro
{
    /// <summary>
    /// RunOnce entries that start this program once at the next logon. A value whose name starts
    /// with '*' is also run when Windows starts in Safe Mode.
    /// </summary>
    internal static class RunOnceHelper
    {
        private const string RunOnceKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string DualBiosPromptValue = "EvraTroDualBiosPrompt";
        /// <summary>
        /// Keep the leading '*' when renaming. Tests look this value up by its exact name.
        /// </summary>
        private const string SafeModeFallbackValue = "*EvraTroSafeModeUi";
        private const string NoOpReportValue = "EvraTroNoOpReport";
        private const string FlashFailedValue = "EvraTroFlashFailedReport";

        /// <summary>Registers this program with --dualbios-prompt for the next logon.</summary>
        public static bool TrySetRunOnceCurrentExe(out string message)
        {
            return TrySet(DualBiosPromptValue, "--dualbios-prompt", out message);
        }

        /// <summary>Registers this program with --safemode-ui for the next start, Safe Mode included.</summary>
        public static bool TrySetSafeModeFallback(out string message)
        {
            return TrySet(SafeModeFallbackValue, "--safemode-ui", out message);
        }

        /// <summary>
        /// Removes only the dual-BIOS prompt value. The other RunOnce values stay.
        /// </summary>
        public static bool TryDeleteRunOnceValue()
        {
            return TryDelete(DualBiosPromptValue);
        }

        public static bool TryDeleteSafeModeFallback()
        {
            return TryDelete(SafeModeFallbackValue);
        }

        public static bool TryDeleteNoOpReportPrompt()
        {
            return TryDelete(NoOpReportValue);
        }

        public static bool TryDeleteFlashFailedPrompt()
        {
            return TryDelete(FlashFailedValue);
        }

        private static bool TrySet(string valueName, string argument, out string message)
        {
            // The path is quoted so that a path with spaces still starts this executable. The
            // argument follows unquoted.
            string command = "\"" + Application.ExecutablePath + "\" " + argument;
            try
            {
                // This writes under HKLM, so it needs administrator rights. Any failure comes back
                // as a message instead of an exception.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunOnceKeyPath))
                {
                    // Setting an existing name overwrites its command, so registering twice leaves
                    // one entry.
                    key.SetValue(valueName, command, RegistryValueKind.String);
                }
                message = "Registered RunOnce " + valueName + ": " + command;
                return true;
            }
            catch (Exception ex)
            {
                message = "Unable to register RunOnce " + valueName + ": " + ex.Message;
                return false;
            }
        }

        private static bool TryDelete(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunOnceKeyPath, true))
                {
                    // A missing key or a missing value counts as success, because DeleteValue with
                    // false does not throw when the value is absent.
                    key?.DeleteValue(valueName, false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
