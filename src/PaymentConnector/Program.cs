using System;
using System.IO;
using System.Windows.Forms;
using DraveNex.Controllers;
using DraveNex.Resources;

namespace DraveNex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // one instance only: the first holds a lock on this file until it ends (a named Mutex is not shared between processes on Mono)
            using (FileStream instance = new FileStream(Path.Combine(Path.GetTempPath(), "PaymentConnector.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    // Locks the first byte of the file. A second instance fails here with
                    // IOException, and the lock is freed when the stream is disposed on exit.
                    instance.Lock(0, 1);
                }
                catch (IOException)
                {
                    MessageBox.Show(Messages.PaymentConnectorAlreadyRunning);
                    return;
                }

                Settings settings = new Settings();
                // Auto-run is turned on only on the first run. After that, the user's choice in
                // the window stands.
                if (settings.IsFirstRun())
                {
                    settings.SetAutoRun(Application.ExecutablePath);
                    settings.SetFirstRun(false);
                }
                settings.Close();

                Application.EnableVisualStyles();
                Application.Run(new MainForm());
            }
        }
    }
}
