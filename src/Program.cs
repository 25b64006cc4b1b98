/*
 * Runs the tray form only when no other process holds the named Global mutex, so a second launch
 * finds it taken and exits.
 */
using System;
using System.Windows.Forms;

namespace IEProxyManagerWin
{
    static class Program
    {
        private static string appGuid = "c0a84b5a-12bb-45c5-b7d9-d693faa6e7b9";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, @"Global\" + appGuid))
            {
                // A zero timeout tests ownership without waiting.
                if (!mutex.WaitOne(0, false)) { return; }

                Application.Run(new MainForm());
            }

        }

    }
}
