using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace EvraTro
{
    /// <summary>
    /// Pending Windows Update work, from the reboot-pending registry keys and the Windows Update
    /// Agent search, and the "Pause updates" setting.
    /// </summary>
    internal static class WindowsUpdateHelper
    {
        private static readonly string[] RebootPendingKeyPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"
        };

        /// <summary>The key that Settings > Windows Update writes when updates are paused.</summary>
        private const string UxSettingsKeyPath = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";

        /// <summary>
        /// Returns true if either source reports pending work. notes lists each finding, one per
        /// line.
        /// </summary>
        public static bool HasPendingWindowsUpdateWork(TimeSpan timeout, out string notes)
        {
            var lines = new List<string>();
            bool pending = false;
            foreach (string path in RebootPendingKeyPaths)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    // Only the key's existence counts. Its values are not read.
                    if (key != null)
                    {
                        pending = true;
                        lines.Add("Reboot pending: HKLM\\" + path);
                    }
                }
            }
            if (!pending)
                lines.Add("No reboot-pending registry keys.");

            // The Windows Update Agent is COM; its search can hang, so it is bounded by the timeout.
            var search = Task.Run(() => CountPendingUpdates());
            try
            {
                // On timeout the task is left running. Its result or exception is never observed,
                // and only the registry result is returned.
                if (!search.Wait(timeout))
                {
                    lines.Add("Windows Update search timed out after " + timeout.TotalSeconds + " s; the registry result is used.");
                }
                else if (search.Result > 0)
                {
                    pending = true;
                    lines.Add("Windows Update search: " + search.Result + " pending update(s).");
                }
                else
                {
                    lines.Add("Windows Update search: no pending updates.");
                }
            }
            catch (AggregateException ex)
            {
                lines.Add("Windows Update search could not run (" + ex.InnerException.Message + "); the registry result is used.");
            }
            notes = string.Join(Environment.NewLine, lines);
            return pending;
        }

        private static int CountPendingUpdates()
        {
            // Passing true makes a missing ProgID throw, and that surfaces through the task as the
            // AggregateException handled above.
            Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", true);
            object session = Activator.CreateInstance(sessionType);
            object searcher = Invoke(session, "CreateUpdateSearcher");
            // Counts software updates that are not installed and not hidden. Driver-type updates
            // are left out.
            object result = Invoke(searcher, "Search", "IsInstalled=0 and IsHidden=0 and Type='Software'");
            // The COM objects are late bound through reflection, so no interop assembly is
            // referenced.
            object updates = result.GetType().InvokeMember("Updates", BindingFlags.GetProperty, null, result, null);
            return (int)updates.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, updates, null);
        }

        private static object Invoke(object target, string method, params object[] args)
        {
            return target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>Writes the pause start and expiry times, ending three days from now.</summary>
        public static bool TryPauseUpdatesForThreeDays(out string error)
        {
            // UTC is used, so the stored times carry a real Z suffix. In the custom format, 'T'
            // and 'Z' are literal characters.
            DateTime now = DateTime.UtcNow;
            string start = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // The expiry is exactly 72 hours after the start.
            string end = now.AddDays(3).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UxSettingsKeyPath))
                {
                    // The same start and end pair is written for all updates, feature updates and
                    // quality updates.
                    key.SetValue("PauseUpdatesStartTime", start);
                    key.SetValue("PauseUpdatesExpiryTime", end);
                    key.SetValue("PauseFeatureUpdatesStartTime", start);
                    key.SetValue("PauseFeatureUpdatesEndTime", end);
                    key.SetValue("PauseQualityUpdatesStartTime", start);
                    key.SetValue("PauseQualityUpdatesEndTime", end);
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
