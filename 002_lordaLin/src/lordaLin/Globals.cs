/*
 * Holds fixed names shared across the program: service names, pipe names for the exit, IPC and
 * per-session auth channels, product strings and paths under the install directory.
 */
using System.IO;

namespace lordaLin
{
    public static class Globals
    {
        public const string serviceName        = "seltezaAccessSvc";
        public const string serviceDisplayName = "seltezaAccessSvc";
        /// <summary>
        /// These are static fields rather than constants, so these pipe names can be reassigned at
        /// run time.
        /// </summary>
        public static string ExitPipeName       = @"SeltezaAccess.exitPipe";
        public static string MFAServicePipeName = @"SeltezaAccess.ipcPipe";
        public const string MFAAuthPipeNamePrefix = @"SeltezaAccess.AuthPipe";
        /// <summary>
        /// The session id is appended: session 2 gives "SeltezaAccess.AuthPipe.2", one pipe name
        /// per session.
        /// </summary>
        public static string GetMFAAuthPipeName(int sessionId) => $@"{MFAAuthPipeNamePrefix}.{sessionId}";

        public const string AppTitle      = "GalleLin SELTEZA Access";

        public const string CompanyName        = "FenteRix";
        public const string ProductName        = "SELTEZA Access";
        public const string ProductDisplayName = "GalleLin SELTEZA Access";
        public const string FontName           = "Segoe UI";

        public static string InstallPath     => System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        /// <summary>
        /// Evaluated once when the class initializes, unlike InstallPath, which is recomputed on
        /// each read.
        /// </summary>
        public static System.String AppIconPath      = Path.Combine(InstallPath, "res", "app.ico");
        public static System.String TrayIconPath     = Path.Combine(InstallPath, "res", "trayIcon.ico");
    }
}
