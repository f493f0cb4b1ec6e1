/*
 * Saves the dual-BIOS progress as an indented JSON file so a run can continue across restarts,
 * e.g. to know whether the second flash is pending. TryRead returns null for a missing, unreadable
 * or malformed file, and callers treat null as no state. Write stamps the time and overwrites the
 * file. The file is found relative to the working directory.
 */
using System;
using System.IO;
using System.Text.Json;

namespace EvraTro
{
    internal sealed class DualBiosState
    {
        public BiosCountMode Mode { get; set; } = BiosCountMode.Single;
        public DualBiosPhase Phase { get; set; }
        public int CompletedSteps { get; set; }
        /// <summary>
        /// Null means the user has not yet confirmed the switch position; dual ROM resolution fails
        /// while it is null.
        /// </summary>
        public DualBiosTarget? SelectedTarget { get; set; }
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }

    internal static class DualBiosStateStore
    {
        private const string FileName = "dualbios_state.json";

        public static DualBiosState TryRead()
        {
            try
            {
                if (!File.Exists(FileName))
                    return null;
                string json = File.ReadAllText(FileName);
                // JSON content "null" also gives null here, the same as a missing file.
                return JsonSerializer.Deserialize<DualBiosState>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This changes the caller's object, since UpdatedUtc is set on it. Unlike TryRead and
        /// Clear, errors from serialising or writing reach the caller.
        /// </summary>
        public static void Write(DualBiosState state)
        {
            state.UpdatedUtc = DateTime.UtcNow;
            string json = JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(FileName, json);
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FileName))
                    File.Delete(FileName);
            }
            catch
            {
            }
        }
    }
}
