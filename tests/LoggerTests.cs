/*
 * Initializes the process-wide Logger at Warn level with file output under a test company folder.
 * It then writes one record below that level, one at it, and one while file-log encoding is
 * switched on, and reads the single log file back to check which records landed and in what form.
 */
using System;
using System.IO;
using System.Linq;
using GalleLin.CommonLibrary.Logger;
using lordaLin;
using Xunit;
using Logger = lordaLin.Logger;

namespace Program.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LoggerWritesFilteredRecordsToItsFileAndObfuscatesOnRequest()
        {
            // The logger fixes its folder under CommonApplicationData; the test uses a company of its own.
            string company = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProgramTestsCompany");
            try
            {
                // Warn level with file output drops later Info calls, but the logger's own
                // initialization line is still written at Info, as the first assertion checks.
                Logger.Instance.Initialize("ProgramTestsCompany", "LoggerTests", lordaLin.LogLevel.Warn, lordaLin.LogOutput.File);
                Logger.Info("info-marker");
                Logger.Warn("warn-marker {0}", 42);
                Logger.Instance.SetObfuscateFileLog(true);
                Logger.Error("secret-marker");
                Logger.Instance.SetObfuscateFileLog(false);

                // Single fails if the logs folder holds no log file or more than one.
                string logFile = Directory.GetFiles(Path.Combine(company, "LoggerTests", "logs"), "*.log").Single();
                string[] lines;
                // FileShare.ReadWrite lets this read open the file while the logger may still hold
                // it open for writing.
                using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }

                Assert.Contains(lines, l => l.Contains("[INFO]") && l.Contains("Logger initialized"));
                Assert.DoesNotContain(lines, l => l.Contains("info-marker"));
                Assert.Contains(lines, l => l.Contains("[WARN]") && l.Contains("warn-marker 42"));
                Assert.DoesNotContain(lines, l => l.Contains("secret-marker"));
                // Only the last line is checked because the Error record, written with encoding
                // on, was the final write.
                Assert.True(LogObfuscator.IsEncodedRecord(lines.Last()));
            }
            finally
            {
                // Output None stops further records from going to the folder before
                // Directory.Delete removes it.
                Logger.Instance.Initialize("ProgramTestsCompany", "LoggerTests", lordaLin.LogLevel.Warn, lordaLin.LogOutput.None);
                Directory.Delete(company, true);
            }
        }
    }
}
