/*
 * Starts a Windows Forms authentication process. It sets up file logging and handlers that log
 * unhandled exceptions from the UI thread and the app domain, applies the UI culture, builds a
 * session context from command-line key/value pairs, and then runs AuthForm. The pipe name comes
 * from the process's own session id. Logging is initialized first so that the handlers and every
 * later step can write to it.
 */
using lordaLin;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace syneTo
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] commandLineArgs)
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
            Logger.Info("Application started");
            
            // ------------------------------------------------
            // THREAD EXCEPTION HANDLING
            // ------------------------------------------------
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // With CatchException mode set above, UI thread exceptions reach this handler and are
            // only logged, so the application keeps running.
            Application.ThreadException += (sender, args) =>
            {
                Logger.Error("Unhandled UI thread exception.", args.Exception);
            };
            
            // ------------------------------------------------
            // DOMAIN EXCEPTION HANDLING
            // ------------------------------------------------
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // ExceptionObject is typed as object and need not be an Exception, so a failed
                // cast falls back to logging the message without exception details.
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
            // Must run before any window is created, which is why it comes before AuthForm is
            // constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            // SELTEZA_BVT_UI_LANGUAGE, when set, picks the UI language before the first form.
            BvtUiCulture.ApplyFromEnvironment();
            
            // ------------------------------------------------
            // SESSION + PIPE INIT
            // ------------------------------------------------
            int processSessionId = Process.GetCurrentProcess().SessionId;
            AuthSessionContext sessionContext = ParseContext(commandLineArgs, processSessionId);
            // The pipe name uses the real process session id, never the parsed --session-id
            // argument.
            string pipeName = Globals.GetMFAAuthPipeName(processSessionId);

            Logger.Info(
                $"Auth process session initialized. sessionId={processSessionId}, pipe={pipeName}"
            );

            Application.Run(new AuthForm(pipeName, sessionContext));
        }

        private static AuthSessionContext ParseContext(string[] args, int processSessionId)
        {
            AuthSessionContext context = new AuthSessionContext
            {
                SessionId = processSessionId
            };

            // Arguments are read as key/value pairs, so an unknown key skips its value and a
            // trailing key with no value is ignored: for ["--client-id","abc","--x"], ClientId
            // becomes "abc" and "--x" is dropped.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string key = args[i];
                string value = args[i + 1];

                if (string.Equals(key, "--session-id", StringComparison.OrdinalIgnoreCase))
                {
                    int parsedSessionId;
                    // A mismatched or unparsable id is ignored: with process session 2,
                    // "--session-id 5" leaves SessionId at 2.
                    if (int.TryParse(value, out parsedSessionId) && parsedSessionId == processSessionId)
                    {
                        context.SessionId = parsedSessionId;
                    }
                    continue;
                }

                if (string.Equals(key, "--session-user", StringComparison.OrdinalIgnoreCase))
                {
                    // If a key repeats, the later value overwrites the earlier one.
                    context.SessionUser = value ?? string.Empty;
                    continue;
                }

                if (string.Equals(key, "--client-id", StringComparison.OrdinalIgnoreCase))
                {
                    context.ClientId = value ?? string.Empty;
                }
            }

            return context;
        }
    }
}
