/*
 * Process entry point and start-up sequence. A lone cleanup switch runs the installer cleanup and
 * exits without any UI. Otherwise start-up refuses to continue while the maintenance mutex exists,
 * and holds a global controller mutex to allow one instance only. It then loops between the
 * activation window and the main form until access is refused or the user closes the app. Exit
 * codes: 0 normal, 1 failure, 2 bad arguments, 3 maintenance, 4 already open.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CynoVan.IISMonitor
{
    internal static class AppInfo
    {
        /// <summary>
        /// Must match the engine version the scripts write to settings.json.
        /// </summary>
        internal const string Version = "3.0.20";
    }

    internal static class InstalledApplication
    {
        /// <summary>
        /// The Global\ prefix makes these names visible across all sessions on the machine.
        /// </summary>
        internal const string ControllerMutex = @"Global\ZENRITRO-IISMonitor3-Controller";
        internal const string MaintenanceMutex = @"Global\ZENRITRO-IISMonitor3-Maintenance";

        [STAThread]
        private static int Main(string[] args)
        {
            return Run(args);
        }

        internal static int Run(string[] args)
        {
            // The switch must be the only argument and match its case exactly; any exception
            // during cleanup returns 1.
            if (args != null && args.Length == 1 && string.Equals(args[0], "--uninstall-cleanup", StringComparison.Ordinal))
            {
                try { NewEngine().CleanupForInstaller(); return 0; }
                catch { return 1; }
            }
            // Any other arguments return 2 before any UI is created.
            if (args != null && args.Length != 0) return 2;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the UI thread show their message in a box instead of ending the
            // process.
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) {
                MessageBox.Show(e.Exception.Message, "IIS Monitor 3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            try
            {
                // A visible maintenance message beats opening a controller
                // against files that are about to be replaced or removed.
                if (MaintenanceInProgress())
                {
                    MessageBox.Show("IIS Monitor 3 setup or removal is in progress. Please reopen the application when it finishes.",
                        "IIS Monitor 3", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 3;
                }
                bool createdNew;
                using (Mutex mutex = new Mutex(true, ControllerMutex, out createdNew))
                {
                    // If the mutex already exists, another process holds it, and this process
                    // exits with 4.
                    if (!createdNew)
                    {
                        MessageBox.Show("IIS Monitor 3 is already open. Use the existing window to manage monitoring.",
                            "IIS Monitor 3", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 4;
                    }
                    try
                    {
                        // Maintenance that started while the controller mutex
                        // was being taken still wins.
                        if (MaintenanceInProgress()) return 3;
                        return RunInteractive();
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch (Exception error)
            {
                MessageBox.Show("IIS Monitor 3 could not complete startup.\r\n\r\n" + error.Message,
                    "IIS Monitor 3", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static int RunInteractive()
        {
            while (true)
            {
                // Access is checked again on each pass, so an activation or a trial started in the
                // window takes effect on the next loop.
                LicenseSnapshot access = LicensingService.CheckAccess();
                if (!access.CanRun)
                {
                    // Installer cleanup runs each time access is refused, before the activation
                    // window opens.
                    NewEngine().CleanupForInstaller();
                    // Any status other than NotStarted opens the window in its expired state.
                    using (ActivationWindow window = new ActivationWindow(access.Status != LicenseStatus.NotStarted,
                        LicensingService.ActivateAsync, LicensingService.StartTrialAsync, access.Message))
                    {
                        window.ShowDialog();
                        // Closing the window without gaining access ends the app normally.
                        if (!window.AccessGranted) return 0;
                    }
                    continue;
                }

                using (MainForm main = new MainForm(access))
                {
                    Application.Run(main);
                    // Only an expired license sends the user back to the license check.
                    if (!main.LicenseExpired) return 0;
                }
            }
        }

        internal static void DemandAccess()
        {
            // Maintenance is checked before the license session, so during setup the call fails
            // even if the license is valid.
            if (MaintenanceInProgress()) throw new InvalidOperationException("IIS Monitor 3 setup or removal is in progress.");
            LicenseSession.DemandAccess();
        }

        private static EngineManager NewEngine()
        {
            return new EngineManager(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        internal static bool MaintenanceInProgress()
        {
            Mutex mutex;
            // Only the mutex's existence matters, so the opened handle is released at once.
            if (!Mutex.TryOpenExisting(InstalledApplication.MaintenanceMutex, out mutex)) return false;
            mutex.Dispose();
            return true;
        }
    }
}
