using lordaLin.EventLog;
using lordaLin.Ipc;
using Xunit;

namespace Program.Tests
{
    public class EventLogTests
    {
        [Fact]
        public void EventLogResourcesFallBackToNamesWithoutTheResourceFile()
        {
            var repo = EventLogResourceRepo.Instance;
            Assert.False(repo.Initialize());
            Assert.Equal("EVENT_LOG_SERVICE_STARTED", repo.GetMessageText(EventLogMessageId.EVENT_LOG_SERVICE_STARTED, "[\"x\"]"));
            Assert.Equal("Auth", repo.GetComponentText(EventLogComponent.Auth));
            Assert.Equal("Error", repo.GetLevelText(EventLogLevel.Error));
            Assert.False(repo.GetOptionText(EventLogOption.TrayRunMode, out string text));
            Assert.Equal("", text);
        }

        [Fact]
        public void MakeParamsAndSplitParamsRoundTripAndKeepLegacyText()
        {
            Assert.Equal("[]", EventLogResourceRepo.MakeParams());
            string made = EventLogResourceRepo.MakeParams("a", "b|c");
            Assert.Equal("[\"a\",\"b|c\"]", made);
            Assert.Equal(new[] { "a", "b|c" }, EventLogResourceRepo.SplitParams(made));
            Assert.Equal(new[] { "5", "x", "null" }, EventLogResourceRepo.SplitParams("[5,\"x\",null]"));
            Assert.Equal(new[] { "a", "b" }, EventLogResourceRepo.SplitParams("a|b"));
            Assert.Equal(new[] { "[oops" }, EventLogResourceRepo.SplitParams("[oops"));
            Assert.Empty(EventLogResourceRepo.SplitParams(null));
        }

        internal static string Notification(string record, string type = "remote_access_blocked") =>
            "{\"schema_version\":1,\"type\":\"" + type + "\",\"event_id\":\"ev-1\",\"record\":{" + record + "}}";

        internal const string BlockedRecord =
            "\"Id\":7,\"OccurredAt\":\"2026-03-01T10:00:00.000Z\",\"Kind\":\"smb\",\"Result\":\"blocked\",\"Actor\":\"host\\\\user\"";

        [Fact]
        public void BlockNotificationParseAcceptsOnlyValidBlockedRecords()
        {
            Assert.Equal(0u, BlockNotificationReceiver.Parse(Notification(BlockedRecord), out string eventId, out ActivityRecord record));
            Assert.Equal("ev-1", eventId);
            Assert.Equal("smb", record.Kind);
            Assert.Equal("host\\user", record.Actor);
            Assert.Equal(7, record.Id);

            foreach (string invalid in new[]
            {
                Notification(BlockedRecord, type: "other"),
                Notification(BlockedRecord.Replace("\"Id\":7,", "")),
                Notification(BlockedRecord.Replace("\"Id\":7", "\"Id\":\"7\"")),
                Notification(BlockedRecord.Replace("blocked", "success")),
                Notification(BlockedRecord.Replace("smb", "mfa")),
                Notification(BlockedRecord + ",\"IsSample\":true"),
                Notification(BlockedRecord.Replace("2026-03-01T10:00:00.000Z", "yesterday")),
                Notification(BlockedRecord + ",\"TargetCommandLine\":\"cmd\""),
                Notification(BlockedRecord + ",\"CommandLineState\":4"),
                Notification(BlockedRecord + ",\"Target\":\"" + new string('t', 1024) + "\""),
                Notification(BlockedRecord).Replace("\"ev-1\"", "\"\""),
                Notification(BlockedRecord + ",\"Pad\":\"" + new string('p', 65536) + "\""),
                "not json",
            })
            {
                Assert.Equal(13u, BlockNotificationReceiver.Parse(invalid, out eventId, out record));
                Assert.Null(record);
                Assert.Equal("", eventId);
            }
        }
    }
}
