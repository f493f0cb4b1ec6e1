/*
 * Builds an isolated environment for the tests, shared by the whole process, which is why parallel
 * test runs are disabled for the assembly. The static constructor moves Mono's registry, HOME and
 * the adapters file into a fresh temp folder, and puts the stubs folder first on PATH. Reset then
 * gives each test a new state folder, a rebuilt BIOS folder, fresh stub executables and a cleared
 * registry. Run hosts MainForm and clicks its dialogs from a queue of captions. The small helpers
 * read back what the program and the stubs left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvraTro.Tests
{
    /// <summary>
    /// Puts the program's world in place for a test as the start command does: the stand-ins
    /// first on PATH, a registry, state folder and adapters file of the test's own, and the
    /// program's folder (the test output folder) as the current directory.
    /// </summary>
    internal static class TestEnv
    {
        /// <summary>
        /// Registering a service under SafeBoot\Minimal lets it start in minimal Safe Mode. The
        /// tests expect the key's default value to be "Service".
        /// </summary>
        public const string WhitelistKey = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Minimal\EvraTroFlashService";
        public const string SupportedAdapter = @"AMD Radeon RX 7900 XTX|PCI\VEN_1002&DEV_744C&SUBSYS_0E3A1002&REV_C8";
        /// <summary>
        /// The test output folder serves as the program's folder. Marker, lock, state and history
        /// files live here.
        /// </summary>
        public static readonly string AppDir = AppContext.BaseDirectory;
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// A new GUID per process keeps separate test runs from sharing a registry or state.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "evratro-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Replaced on every Reset and exported as STUB_STATE, so each test reads only what its own
        /// runs recorded.
        /// </summary>
        public static string State { get; private set; }

        static TestEnv()
        {
            // Set before the first registry use, so Mono's registry lives in this folder only.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            // Prepending puts the stubs ahead of same-named system commands.
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Points at the file Reset writes the adapter line to.
            Environment.SetEnvironmentVariable("SETUPAPI_ADAPTERS", Path.Combine(Root, "adapters.txt"));
            // The real shutdown exists on this machine: no test may run unless the stand-in is
            // the first shutdown on PATH.
            string first = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "shutdown")));
            // Matches only if the first PATH directory holding a shutdown is exactly the stubs
            // folder. Otherwise the type fails to initialise and every test fails.
            if (first != Stubs)
                throw new InvalidOperationException("The shutdown on PATH is not the stand-in: " + first);
        }

        /// <summary>
        /// Walks up from the output folder to the first ancestor with stubs/winsw.exe, and throws
        /// once the root is passed.
        /// </summary>
        private static string FindStubs()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "winsw.exe")))
                    return Path.Combine(dir.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
        }

        /// <summary>A fresh run: BIOS folder, adapter, driver, service wrapper; no markers, state or Safe Mode.</summary>
        public static void Reset(int biosCount = 1, string adapter = SupportedAdapter, string driverVersion = "32.0.23017.1001")
        {
            // Relative paths such as "BIOS" below, and in the program, resolve against the app
            // folder.
            Directory.SetCurrentDirectory(AppDir);
            State = Path.Combine(Root, "state-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(State);
            Environment.SetEnvironmentVariable("STUB_STATE", State);
            // Clears the Safe Mode flag any earlier test may have set.
            Environment.SetEnvironmentVariable("SAFEBOOT_OPTION", null);
            File.WriteAllText(Path.Combine(Root, "adapters.txt"), adapter + "\n");
            // File.Delete does not throw for a missing file, so a partial leftover set is fine.
            foreach (string name in new[] { "safemode_pending.txt", "bios_flash_completed.txt", "bios_flash_failed.txt", "bios_flash.lock", "dualbios_state.json", "precheck_history.log", "EvraTroService.xml" })
                File.Delete(Path.Combine(AppDir, name));
            if (Directory.Exists("BIOS"))
                Directory.Delete("BIOS", true);
            Directory.CreateDirectory("BIOS");
            File.WriteAllText(Path.Combine("BIOS", "bios_config.ini"), "BIOS_COUNT=" + biosCount + "\n");
            // Copied again each time because tests delete or replace the flasher and the wrapper.
            CopyStub("amdvbflash.exe", Path.Combine(AppDir, "BIOS", "amdvbflash.exe"));
            CopyStub("winsw.exe", Path.Combine(AppDir, "EvraTroService.exe"));
            foreach (string rom in new[] { "flash.rom", "oc.rom", "silent.rom" })
                WriteRom(rom, true);
            // Passing false means a missing tree does not throw. This clears every key the
            // previous test wrote.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            if (driverVersion != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000"))
                {
                    key.SetValue("DriverVersion", driverVersion);
                    key.SetValue("DriverDesc", "AMD Radeon RX 7900 XTX");
                    key.SetValue("ProviderName", "Advanced Micro Devices, Inc.");
                }
            }
        }

        public static void CopyStub(string name, string target)
        {
            File.Copy(Path.Combine(Stubs, name), target, true);
            // The copies need execute permission. Waiting ensures chmod has finished before
            // anything runs them.
            Process.Start("chmod", "+x \"" + target + "\"").WaitForExit();
        }

        /// <summary>A ROM image, with or without the 0x55 0xAA option-ROM signature.</summary>
        public static byte[] WriteRom(string name, bool valid)
        {
            // The two leading bytes are the signature when valid. The ASCII text "image " plus the
            // name follows, so every ROM has different content.
            byte[] bytes = new byte[] { valid ? (byte)0x55 : (byte)0x4D, valid ? (byte)0xAA : (byte)0x5A }
                .Concat(System.Text.Encoding.ASCII.GetBytes("image " + name)).ToArray();
            File.WriteAllBytes(Path.Combine("BIOS", name), bytes);
            return bytes;
        }

        public static string StateFile(string name)
        {
            string path = Path.Combine(State, name);
            // A missing file reads as empty, so tests assert absence by comparing with
            // string.Empty.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static bool Exists(string appFile)
        {
            return File.Exists(Path.Combine(AppDir, appFile));
        }

        public static object RegistryValue(string keyPath, string valueName)
        {
            // A missing key gives null rather than an exception. An empty value name reads the
            // key's default value.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                return key?.GetValue(valueName);
        }

        /// <summary>
        /// Starts the main window with the arguments, answers each dialog that opens with the next
        /// button caption (prefix) given, and pumps messages until done(log) holds. Returns the log
        /// followed by the caption of every dialog seen.
        /// </summary>
        public static string Run(string[] args, Func<string, bool> done, params string[] answers)
        {
            var queue = new Queue<string>(answers);
            var dialogs = new List<string>();
            using (var form = new MainForm(args))
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // A snapshot is needed because clicking or closing a dialog changes OpenForms
                    // while it is being walked.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                    {
                        dialogs.Add("[" + dialog.Text + "] " + string.Join(" ", dialog.Controls.OfType<Label>().Select(l => l.Text)));
                        // The next answer must prefix a button caption, with case significant.
                        // With no answers left, every dialog counts as unexpected.
                        Button button = queue.Count == 0 ? null
                            : dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text.StartsWith(queue.Peek(), StringComparison.Ordinal));
                        // Closing an unmatched dialog keeps the run from blocking. The note
                        // appears in the returned text.
                        if (button == null)
                        {
                            dialogs.Add("[unexpected dialog closed]");
                            dialog.Close();
                            continue;
                        }
                        // An answer is consumed only once a dialog has used it.
                        queue.Dequeue();
                        button.PerformClick();
                    }
                };
                timer.Start();
                form.Show();
                // Assumes the form holds exactly one Panel with exactly one TextBox, the log.
                // Single throws otherwise.
                TextBox log = form.Controls.OfType<Panel>().Single().Controls.OfType<TextBox>().Single();
                DateTime deadline = DateTime.Now.AddSeconds(60);
                // DoEvents keeps the form and the timer running on this thread until done holds or
                // 60 seconds pass.
                while (!done(log.Text) && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                string result = log.Text + Environment.NewLine + string.Join(Environment.NewLine, dialogs);
                // A run that timed out fails with the full log and dialog transcript.
                Assert.True(done(log.Text), "Run did not finish:" + Environment.NewLine + result);
                // Every answer given must have been used.
                Assert.Empty(queue);
                return result;
            }
        }

        /// <summary>
        /// Finishes once the log contains the given text.
        /// </summary>
        public static string Run(string[] args, string untilLogContains, params string[] answers)
        {
            return Run(args, log => log.Contains(untilLogContains), answers);
        }
    }
}
