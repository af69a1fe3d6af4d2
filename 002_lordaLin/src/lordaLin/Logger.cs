/*
 * Singleton facade that forwards all logging to the common library logger, converting this
 * namespace's LogLevel and LogOutput enums by casting. Static helpers let call sites log without
 * fetching Instance, and the format overloads run string.Format before writing.
 */
using System;

namespace lordaLin
{
    public sealed class Logger
    {
        /// <summary>
        /// The inner library singleton is captured when this wrapper is first built.
        /// </summary>
        private readonly GalleLin.CommonLibrary.Logger.Logger _inner =
            GalleLin.CommonLibrary.Logger.Logger.Instance;

        /// <summary>
        /// Lazy defers creation to the first Instance access and makes it thread-safe.
        /// </summary>
        private static readonly Lazy<Logger> s_instance = new Lazy<Logger>(() => new Logger());
        public static Logger Instance => s_instance.Value;

        private Logger() { }

        public void Initialize(string companyName, string productName, LogLevel level, LogOutput output)
        {
            _inner.Initialize(companyName, productName, ToCommonLevel(level), ToCommonOutput(output));
        }

        public void SetObfuscateFileLog(bool enabled) => _inner.SetObfuscateFileLog(enabled);
        public void SetFlushOnWrite(bool enabled) => _inner.SetFlushOnWrite(enabled);
        public void Flush() => _inner.Flush();

        public static void Debug(string message) => Instance.Write(LogLevel.Debug, message);
        public static void Info(string message) => Instance.Write(LogLevel.Info, message);
        public static void Warn(string message) => Instance.Write(LogLevel.Warn, message);
        public static void Error(string message) => Instance.Write(LogLevel.Error, message);

        /// <summary>
        /// Arguments are formatted before the call, so a placeholder with no matching argument
        /// throws FormatException here.
        /// </summary>
        public static void Debug(string format, params object[] args) => Instance.Write(LogLevel.Debug, string.Format(format, args));
        public static void Info(string format, params object[] args) => Instance.Write(LogLevel.Info, string.Format(format, args));
        public static void Warn(string format, params object[] args) => Instance.Write(LogLevel.Warn, string.Format(format, args));
        public static void Error(string format, params object[] args) => Instance.Write(LogLevel.Error, string.Format(format, args));
        /// <summary>
        /// A null exception logs only the message; otherwise the exception's ToString, including
        /// its stack trace, follows on a new line.
        /// </summary>
        public static void Error(string message, Exception ex) => Instance.Write(LogLevel.Error, (ex == null) ? message : (message + Environment.NewLine + ex));

        public void Write(LogLevel level, string message)
        {
            _inner.Write(ToCommonLevel(level), message);
        }

        // Same values, different types: the enums are cast explicitly.
        private static GalleLin.CommonLibrary.Logger.LogLevel ToCommonLevel(LogLevel level) => (GalleLin.CommonLibrary.Logger.LogLevel)level;
        private static GalleLin.CommonLibrary.Logger.LogOutput ToCommonOutput(LogOutput output) => (GalleLin.CommonLibrary.Logger.LogOutput)output;
    }
}
