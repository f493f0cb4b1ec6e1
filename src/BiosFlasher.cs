using System;
using System.IO;
using System.Linq;

namespace EvraTro
{
    /// <summary>
    /// Flashes a ROM from the BIOS folder to adapter 0 with amdvbflash and verifies it by reading
    /// the adapter's image back.
    /// </summary>
    internal static class BiosFlasher
    {
        private const string FlashToolFileName = "amdvbflash.exe";

        /// <summary>Same checks and order as BiosUpdateConfig.CheckRomFilesExist, for one image.</summary>
        public static bool CheckBiosFilesForRom(string romFile, out string message)
        {
            // The order fixes which single message is reported: folder, then tool, then ROM. Only
            // the first missing item is named, matching CheckRomFilesExist.
            if (!Directory.Exists("BIOS"))
                message = "BIOS folder not found";
            else if (!File.Exists(Path.Combine("BIOS", FlashToolFileName)))
                message = "Flash tool not found: " + FlashToolFileName;
            else if (!File.Exists(Path.Combine("BIOS", romFile)))
                message = "BIOS file not found: " + romFile;
            else
            {
                message = "Found flash tool: " + FlashToolFileName + "\r\nFound BIOS file: " + romFile;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Programs adapter 0 with BIOS\romFile. Success is the tool's exit status; verified needs
        /// success and a read-back image that matches the ROM byte for byte.
        /// </summary>
        public static bool FlashBios(string romFile, out string result, out string output, out bool verified, out bool expectedRomMatched)
        {
            verified = false;
            expectedRomMatched = false;
            string tool = Path.GetFullPath(Path.Combine("BIOS", FlashToolFileName));
            string rom = Path.GetFullPath(Path.Combine("BIOS", romFile));
            int exitCode;
            // False here means the tool could not be run at all, and its output already carries
            // the reason.
            if (!ProcessRunner.TryRun(tool, "-p 0 \"" + rom + "\"", out exitCode, out output))
            {
                result = "✗ " + output;
                return false;
            }
            if (exitCode != 0)
            {
                result = "✗ " + FlashToolFileName + " failed to program " + romFile + " (exit code " + exitCode + ")";
                return false;
            }

            // A fresh unique name per call, so a file left over from an earlier read-back is never
            // compared.
            string readBack = Path.Combine(Path.GetTempPath(), "evratro_readback_" + Guid.NewGuid().ToString("N") + ".rom");
            try
            {
                string saveOutput;
                if (ProcessRunner.TryRun(tool, "-s 0 \"" + readBack + "\"", out exitCode, out saveOutput) && exitCode == 0 && File.Exists(readBack))
                {
                    byte[] expected = File.ReadAllBytes(rom);
                    byte[] actual = File.ReadAllBytes(readBack);
                    // The adapter image may be longer than the ROM, so only the ROM's length is
                    // compared. A read-back shorter than the ROM never matches.
                    expectedRomMatched = actual.Length >= expected.Length && actual.Take(expected.Length).SequenceEqual(expected);
                }
                output = output + Environment.NewLine + saveOutput;
            }
            catch (Exception ex)
            {
                output = output + Environment.NewLine + "Read-back failed: " + ex.Message;
            }
            finally
            {
                // A failed delete is ignored so that it cannot turn a programmed adapter into a
                // reported failure.
                try { File.Delete(readBack); } catch { }
            }

            verified = expectedRomMatched;
            result = verified
                ? "✓ Programmed " + romFile + " to adapter 0; read-back matches the ROM"
                : "⚠ Programmed " + romFile + " to adapter 0; read-back does not match the ROM";
            // True once programming succeeded, even when the read-back did not match. Callers must
            // check verified separately.
            return true;
        }
    }
}
