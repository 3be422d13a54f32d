/*
 * Runs the app as a single instance with one main browser window, and provides the data folder and
 * log file the rest of the program uses.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZalsaTra
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // The named mutex is held for the whole run; a second launch sees createdNew false and
            // exits before any window appears.
            using (var mutex = new Mutex(true, "ZalsaTra.Windows.SingleInstance", out createdNew))
            {
                if (!createdNew) return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // UI-thread exceptions are logged and the message loop keeps running; other
                // unhandled exceptions are logged before the process ends.
                Application.ThreadException += (s, e) => Log("ThreadException: " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("Unhandled: " + e.ExceptionObject);

                Application.Run(new BrowserForm(true));
            }
        }

        /// <summary>
        /// A per-user local app data folder, recomputed on each access and not created here; Log
        /// creates it.
        /// </summary>
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaTra"); }
        }

        /// <summary>
        /// Appends one line prefixed with a UTC round-trip timestamp; every error is swallowed, so
        /// logging never throws.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "app.log"), "[" + DateTime.UtcNow.ToString("o") + "] " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
