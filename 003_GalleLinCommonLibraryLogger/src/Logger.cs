using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace GalleLin.CommonLibrary.Logger
{
    /// <summary>
    /// Combine the flags to write to both targets; None still marks the logger initialized but
    /// writes nothing.
    /// </summary>
    [Flags]
    public enum LogOutput
    {
        None = 0,

        File = 1 << 0,

        Console = 1 << 1
    }

    public sealed class Logger
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Lazy creates the single instance on first access to Instance, even when threads race.
        /// </summary>
        private static readonly Lazy<Logger> s_instance = new Lazy<Logger>(() => new Logger());
        /// <summary>
        /// These defaults apply until Initialize replaces them.
        /// </summary>
        private LogLevel _level = LogLevel.Info;
        private LogOutput _output = LogOutput.File;
        private string _logFilePath;
        private StreamWriter _writer;
        private bool _initialized;
        /// <summary>
        /// When this is off, only Error records flush at once; the rest wait for Flush, rotation,
        /// re-initialization or process exit.
        /// </summary>
        private bool _flushOnWrite = true;
        private bool _obfuscateFileLog;

        private string _logDirectory;
        private string _processName;
        /// <summary>
        /// The stem is the process name, an underscore and the session start timestamp; rotated
        /// files add _rNNN.
        /// </summary>
        private string _logFileStem;
        /// <summary>
        /// The size is tracked in UTF-8 bytes so rotation can be decided without querying the file.
        /// </summary>
        private long _currentFileSize;
        private int _rotationIndex;

        /// <summary>
        /// The limit is 10,485,760 bytes.
        /// </summary>
        private const long MaxLogFileBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Cleanup keeps this many of the newest files that match the process-name pattern.
        /// </summary>
        private const int MaxRetainedLogFiles = 3;

        public static Logger Instance => s_instance.Value;

        private Logger()
        {
            // Flushing at process exit gets records that were buffered while flush-on-write was
            // off into the file.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                Flush();
            };
        }

        /// <summary>
        /// This can be called again: it closes the current writer and starts a new file with a new
        /// timestamp. Blank names fall back to defaults.
        /// </summary>
        public void Initialize(
            string companyName,
            string productName,
            LogLevel level,
            LogOutput output)
        {
            if (String.IsNullOrWhiteSpace(companyName))
            {
                companyName = "GalleLinurity";
            }

            if (String.IsNullOrWhiteSpace(productName))
            {
                productName = "UnknownProduct";
            }

            lock (_lock)
            {
                // The old writer is closed first so that its buffered data is flushed and its file
                // handle released before a new file is opened.
                CloseWriter();

                _level = level;
                _output = output;
                // The logger is marked initialized before the file setup, so the closing "Logger
                // initialized" record is written even if that setup fails.
                _initialized = true;

                if ((_output & LogOutput.File) == LogOutput.File)
                {
                    try
                    {
                        String programData = Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData);

                        _logDirectory = Path.Combine(
                            programData,
                            companyName,
                            productName,
                            "logs");

                        Directory.CreateDirectory(_logDirectory);

                        _processName = Path.GetFileNameWithoutExtension(
                            AppDomain.CurrentDomain.FriendlyName);

                        // The timestamp is local time to the second, so two Initialize calls
                        // within one second share a stem and append to the same file.
                        String timestamp =
                            DateTime.Now.ToString("yyyyMMdd_HHmmss");

                        _logFileStem = _processName + "_" + timestamp;

                        _logFilePath = Path.Combine(
                            _logDirectory,
                            _logFileStem + ".log");

                        _writer = new StreamWriter(
                            new FileStream(
                                _logFilePath,
                                FileMode.Append,
                                FileAccess.Write,
                                FileShare.ReadWrite),
                            new UTF8Encoding(false))
                        {
                            AutoFlush = false
                        };

                        // In append mode an existing file's size counts toward the rotation limit.
                        _currentFileSize = new FileInfo(_logFilePath).Length;
                        _rotationIndex = 0;

                        CleanupOldLogFiles();
                    }
                    catch (Exception)
                    {
                        _writer = null;
                        _output &= ~LogOutput.File;
                    }
                }
                // WriteInternal applies no level filter, so this record appears even when the
                // threshold is Warn or Error.
                WriteInternal(LogLevel.Info, "Logger initialized");
            }
        }


        public void SetObfuscateFileLog(bool enabled)
        {
            lock (_lock)
            {
                _obfuscateFileLog = enabled;
            }
        }

        public void SetFlushOnWrite(bool enabled)
        {
            lock (_lock)
            {
                _flushOnWrite = enabled;
            }
        }

        /// <summary>
        /// Errors from the flush are swallowed, so callers such as the exit handler never see an
        /// exception.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
            {
                try
                {
                    _writer?.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        public static void Debug(string message)
        {
            Instance.Write(LogLevel.Debug, message);
        }

        public static void Info(string message)
        {
            Instance.Write(LogLevel.Info, message);
        }

        public static void Warn(string message)
        {
            Instance.Write(LogLevel.Warn, message);
        }

        public static void Error(string message)
        {
            Instance.Write(LogLevel.Error, message);
        }

        /// <summary>
        /// A bad format or a mismatched argument list falls back to the raw format string through
        /// SafeFormat.
        /// </summary>
        public static void Debug(string format, params object[] args)
        {
            Instance.Write(LogLevel.Debug, SafeFormat(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            Instance.Write(LogLevel.Info, SafeFormat(format, args));
        }

        public static void Warn(string format, params object[] args)
        {
            Instance.Write(LogLevel.Warn, SafeFormat(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            Instance.Write(LogLevel.Error, SafeFormat(format, args));
        }

        /// <summary>
        /// The exception's ToString, including its stack trace, is appended on a new line.
        /// </summary>
        public static void Error(string message, Exception ex)
        {
            Instance.Write(
                LogLevel.Error,
                ex == null
                    ? message
                    : message + Environment.NewLine + ex);
        }

        /// <summary>
        /// The level filter lives here, comparing numeric enum values, so a Warn threshold passes
        /// both Warn and Error. No failure escapes to the caller.
        /// </summary>
        public void Write(LogLevel level, string message)
        {
            try
            {
                if (!_initialized)
                {
                    return;
                }

                if (level < _level)
                {
                    return;
                }

                lock (_lock)
                {
                    WriteInternal(level, message);
                }
            }
            catch (Exception)
            {
            }
        }

        private void WriteInternal(LogLevel level, string message)
        {
            try
            {
                // The level name is upper-cased, so LogLevel.Warn appears as "[WARN]".
                String formatted = String.Format(
                    "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [PID:{2}] [TID:{3}] {4}",
                    DateTime.Now,
                    level.ToString().ToUpperInvariant(),
                    Process.GetCurrentProcess().Id,
                    Thread.CurrentThread.ManagedThreadId,
                    message ?? String.Empty);

                if ((_output & LogOutput.Console) == LogOutput.Console)
                {
                    try
                    {
                        Console.WriteLine(formatted);
                    }
                    catch (Exception)
                    {
                    }
                }

                if ((_output & LogOutput.File) == LogOutput.File && _writer != null)
                {
                    // The plain line is kept when encoding is off or fails, and the console always
                    // receives plain text.
                    String outputRecord = formatted;

                    try
                    {
                        if (_obfuscateFileLog &&
                            LogObfuscator.TryEncodeRecord(formatted, out String encodedRecord))
                        {
                            outputRecord = encodedRecord;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // Rotation happens before the write, so the record that would cross the
                        // limit opens the new file. For example, at 10,485,700 bytes a record of
                        // 98 bytes plus a 2-character newline triggers rotation.
                        RotateIfNeeded(
                            Encoding.UTF8.GetByteCount(outputRecord) +
                            Environment.NewLine.Length);

                        // A failed rotation leaves the writer null, and the record is dropped.
                        if (_writer == null)
                        {
                            return;
                        }

                        _writer.WriteLine(outputRecord);

                        // The byte count is computed rather than measured, which keeps the tracked
                        // size in step with a BOM-less UTF-8 file.
                        _currentFileSize +=
                            Encoding.UTF8.GetByteCount(outputRecord) +
                            Environment.NewLine.Length;

                        // Error records are flushed even when flush-on-write is off.
                        if (_flushOnWrite ||
                            level >= LogLevel.Error)
                        {
                            _writer.Flush();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The field is cleared before flushing, so a flush or dispose that throws cannot leave a
        /// closed writer in use.
        /// </summary>
        private void CloseWriter()
        {
            StreamWriter writerToClose = _writer;
            _writer = null;

            if (writerToClose == null)
            {
                return;
            }

            try
            {
                writerToClose.Flush();
            }
            catch (Exception)
            {
            }

            try
            {
                writerToClose.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This does nothing unless the current size plus the next record exceeds MaxLogFileBytes.
        /// </summary>
        private void RotateIfNeeded(long nextRecordBytes)
        {
            if (_currentFileSize + nextRecordBytes <= MaxLogFileBytes)
            {
                return;
            }

            CloseWriter();

            try
            {
                // The first rotation writes stem_r001.log and the next stem_r002.log; D3 pads to
                // three digits.
                _rotationIndex++;

                _logFilePath = Path.Combine(
                    _logDirectory,
                    String.Format(
                        "{0}_r{1:D3}.log",
                        _logFileStem,
                        _rotationIndex));

                _writer = new StreamWriter(
                    new FileStream(
                        _logFilePath,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.ReadWrite),
                    new UTF8Encoding(false))
                {
                    AutoFlush = false
                };

                _currentFileSize = new FileInfo(_logFilePath).Length;

                // The file just opened is counted by cleanup, so three files remain including it.
                CleanupOldLogFiles();
            }
            catch (Exception)
            {
                _writer = null;
                _output &= ~LogOutput.File;
            }
        }

        private void CleanupOldLogFiles()
        {
            try
            {
                if (String.IsNullOrWhiteSpace(_logDirectory) ||
                    String.IsNullOrWhiteSpace(_processName))
                {
                    return;
                }

                // The pattern matches any earlier session of the same process name, and the newest
                // files by last write time come first.
                FileInfo[] files = new DirectoryInfo(_logDirectory)
                    .GetFiles(_processName + "_*.log")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToArray();

                // Indexes 0 to 2 survive and every later file is deleted; a failed delete is
                // skipped.
                for (Int32 index = MaxRetainedLogFiles; index < files.Length; index++)
                {
                    try
                    {
                        files[index].Delete();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null format throws inside String.Format and so comes back as an empty string.
        /// </summary>
        private static String SafeFormat(String format, params object[] args)
        {
            try
            {
                return String.Format(format, args);
            }
            catch (Exception)
            {
                return format ?? String.Empty;
            }
        }
    }
}
