using lordaLin;
using System;
using System.Windows.Forms;

namespace telreRix
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // ------------------------------------------------
            // LOGGING INIT
            // ------------------------------------------------
            Logger.Instance.Initialize(
                "FenteRix",
                "SELTEZA Access",
                LogLevel.Debug,
                LogOutput.File
            );

            Logger.Instance.SetObfuscateFileLog(true);
            Logger.Info("Tray application started");

            // ------------------------------------------------
            // THREAD EXCEPTION HANDLING
            // ------------------------------------------------
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, args) =>
            {
                Logger.Error("Unhandled UI thread exception.", args.Exception);
            };

            // ------------------------------------------------
            // DOMAIN EXCEPTION HANDLING
            // ------------------------------------------------
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                Exception ex = args.ExceptionObject as Exception;
                if (ex != null)
                {
                    Logger.Error("Unhandled application exception.", ex);
                }
                else
                {
                    Logger.Error("Unhandled application exception.");
                }
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new MainTrayForm());
        }
    }
}
