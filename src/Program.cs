using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EvraTro
{
    internal static class Program
    {
        /// <summary>Argument that the WinSW service configuration passes to the program.</summary>
        public const string ServiceArgument = "--service";

        [STAThread]
        private static void Main(string[] args)
        {
            // Windows starts the program from RunOnce and from the service with another working
            // directory, while BIOS\ and dualbios_state.json are read relative to it.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            // The service starts the flash in Safe Mode only when a flash is pending; otherwise it
            // does nothing.
            if (args.Any(a => string.Equals(a, ServiceArgument, StringComparison.OrdinalIgnoreCase)))
            {
                if (!SafeModeHelper.IsInSafeMode() || !SafeModeHelper.HasPendingSafeModeTask())
                    return;
                args = new[] { "--safemode-ui" };
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
