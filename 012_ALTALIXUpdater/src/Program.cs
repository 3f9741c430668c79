using System;
using System.Windows.Forms;

namespace ALTALIXUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both settings must be applied before any window exists, including the notice
            // UpdaterDialog shows in its constructor.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterDialog());
        }
    }
}
