using lordaLin;
using lordaLin.EventLog;
using lordaLin.Ipc;
using System;
using System.Threading.Tasks;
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
            // SELTEZA_BVT_UI_LANGUAGE, when set, picks the UI language before the first form.
            BvtUiCulture.ApplyFromEnvironment();

            // InitTray has initialised EventRepo, and with it ActivityRepo, once the form is built.
            var trayForm = new MainTrayForm();
            // The tray owns the activity tables, so blocked remote-access records sent to this
            // session are stored here. A failed write throws, so no success reply goes back.
            using (var blockNotifications = new BlockNotificationReceiver(record =>
            {
                uint rv = ActivityRepo.Write(record);
                if (rv != 0)
                {
                    throw new InvalidOperationException($"Block notification insert failed: {rv}");
                }
                return Task.CompletedTask;
            }))
            {
                blockNotifications.Start();
                Application.Run(trayForm);
            }
        }
    }
}
