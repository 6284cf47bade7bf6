/*
 * Program entry point. It first handles the update-install mode. Otherwise it loads the settings,
 * may relaunch the application elevated, and then runs the main window on an STA thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.UI;
using TordaRo.Update;

namespace TordaRo
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The value after --install-update goes to the updater, and the process then exits
            // without opening the main window, whether the install succeeded or not. A flag with
            // no value after it falls through to a normal start.
            int install = Array.IndexOf(args, "--install-update");
            if (install >= 0 && install + 1 < args.Length)
            {
                try
                {
                    Updater.InstallAndRestart(args[install + 1], true);
                }
                catch (Exception ex)
                {
                    Log.Error("The update could not be installed.", ex);
                    MessageBox.Show("Η ενημέρωση δεν εγκαταστάθηκε: " + ex.Message, "Έντυπο ΦΣΑ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            AppSettings settings = AppSettings.Load();
            // --no-elevate skips the relaunch. If RestartElevated returns false, start-up carries
            // on unelevated in this process.
            if (settings.AlwaysRunAsAdmin && !Elevation.IsElevated && !args.Contains("--no-elevate")
                && Elevation.RestartElevated(args))
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Info("Start, version " + AppInfo.VersionText + ".");
            // The form receives the same settings instance loaded above, along with the original
            // arguments.
            Application.Run(new MainForm(settings, args));
        }
    }
}
