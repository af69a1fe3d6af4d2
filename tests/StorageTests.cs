/*
 * Checks the lordaLin.EventLog storage: SqliteDB statements with parameters, EventRepo writes and
 * filtered queries, and ActivityRepo's record checks, retention and merged queries. xUnit builds a
 * new instance for each test and disposes it afterwards, so each test gets its own TempDir and
 * database files. Each repository test first calls EventRepo.Initialize on a fresh eventlog.db in
 * that folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lordaLin.EventLog;
using Xunit;

namespace Program.Tests
{
    public class StorageTests : IDisposable
    {
        private readonly TempDir m_dir = new TempDir();

        public void Dispose() => m_dir.Dispose();

        [Fact]
        public void SqliteDbRunsParameterizedStatementsThroughTheSystemLibrary()
        {
            var db = new SqliteDB(m_dir.File("plain.db"));
            Assert.True(db.ExecuteNonQuery("CREATE TABLE t (name TEXT, n INTEGER);"));
            // The quote in x'y travels as a bound parameter, so it needs no escaping and matches
            // again in the SELECT.
            Assert.True(db.ExecuteNonQuery("INSERT INTO t VALUES (@name, @n);", new Dictionary<string, object> { ["@name"] = "x'y", ["@n"] = 3 }));
            Assert.Equal(3, db.ExecuteScalar<int>("SELECT n FROM t WHERE name = @name;", new Dictionary<string, object> { ["@name"] = "x'y" }));
            // A query that matches no row gives 0 rather than an exception.
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT n FROM t WHERE name = 'none';"));
            // A failing statement is reported as false and an empty table, not thrown.
            Assert.False(db.ExecuteNonQuery("INSERT INTO missing VALUES (1);"));
            Assert.Empty(db.ExecuteQuery("SELECT * FROM missing;").Rows);
        }

        [Fact]
        public void EventRepoWritesRowsAndQueryFiltersThemWithoutDedicatedEvents()
        {
            EventRepo.Initialize(m_dir.File("eventlog.db"));
            // Four rows are written: an Auth Info with two parameters, a Tray Warn, an Auth Error
            // and an Auth Info with EVENT_LOG_AUTH_RESULT.
            EventRepo.Info(EventLogComponent.Auth, EventLogMessageId.AUTH_MFA_UI_Started, "1", "user");
            EventRepo.Warn(EventLogComponent.Tray, EventLogMessageId.EVENT_LOG_CONFIG_LOAD_FAILED);
            EventRepo.Error(EventLogComponent.Auth, EventLogMessageId.AUTH_MFA_UI_Failed, "timeout");
            EventRepo.Info(EventLogComponent.Auth, EventLogMessageId.EVENT_LOG_AUTH_RESULT);

            var recent = EventRepo.GetRecent(10);
            // Rows written in the same second come back newest id first.
            Assert.Equal(recent.Select(i => i.Id).OrderByDescending(id => id), recent.Select(i => i.Id));
            Assert.Equal(EventLogMessageId.EVENT_LOG_AUTH_RESULT, recent[0].MessageId);
            // recent[3] is the oldest of the four rows, the first Info, and its parameters are
            // stored as a JSON array of strings.
            Assert.Equal("[\"1\",\"user\"]", recent[3].Parameters);
            Assert.Equal(2, EventRepo.GetRecent(2).Count);

            // With no filters, Query returns 3 of the 4 rows, because EVENT_LOG_AUTH_RESULT is not
            // a general event and is left out.
            var general = EventRepo.Query(null, null, null, 10);
            Assert.Equal(3, general.Count);
            Assert.DoesNotContain(general, i => i.MessageId == EventLogMessageId.EVENT_LOG_AUTH_RESULT);
            Assert.False(EventRepo.IsGeneralEvent(EventLogMessageId.EVENT_LOG_AUTH_RESULT));

            var authErrors = EventRepo.Query(EventLogComponent.Auth, EventLogLevel.Error, null, 10);
            Assert.Equal(EventLogMessageId.EVENT_LOG_AUTH_IPC_FAILED, Assert.Single(authErrors).MessageId);
            Assert.Single(EventRepo.Query(EventLogComponent.Tray, null, null, 10));
            // A start time of tomorrow matches nothing, while a start five minutes ago matches the
            // same three rows.
            Assert.Empty(EventRepo.Query(null, null, DateTime.Now.AddDays(1), 10));
            Assert.Equal(3, EventRepo.Query(null, null, DateTime.Now.AddMinutes(-5), 10).Count);
        }

        /// <summary>
        /// Builds a minimal activity record for user alice; only kind, time and result vary between
        /// cases.
        /// </summary>
        private static ActivityRecord Row(string kind, string occurredAt, string result = "success") =>
            new ActivityRecord { Kind = kind, OccurredAt = occurredAt, Result = result, MfaUser = "alice" };

        [Fact]
        public void ActivityRepoWriteChecksRecordsBeforeStoringThem()
        {
            EventRepo.Initialize(m_dir.File("eventlog.db"));
            // UTC time with milliseconds and a trailing Z, the form used for OccurredAt throughout
            // these tests.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

            // A return of 0 means the record was stored. Each invalid record below returns 13
            // instead: null, an empty result, an unknown kind, a command line with the default
            // CommandLineState, and state 4.
            Assert.Equal(0u, ActivityRepo.Write(Row("mfa", now)));
            Assert.Equal(13u, ActivityRepo.Write(null));
            Assert.Equal(13u, ActivityRepo.Write(Row("mfa", now, result: "")));
            Assert.Equal(13u, ActivityRepo.Write(Row("unknown", now)));
            var withLine = Row("smb", now, "blocked");
            withLine.TargetCommandLine = "cmd.exe /c";
            Assert.Equal(13u, ActivityRepo.Write(withLine));
            withLine.CommandLineState = 4;
            Assert.Equal(13u, ActivityRepo.Write(withLine));
            var longActor = Row("rdp_logon", now);
            longActor.Actor = new string('a', 1024);
            // A 1024-character actor is refused with a different code, 206.
            Assert.Equal(206u, ActivityRepo.Write(longActor));

            withLine.CommandLineState = 1;
            // The same smb record with state 1 is accepted.
            Assert.Equal(0u, ActivityRepo.Write(withLine));
            // Query(true, ...) returns only remote rows, so the mfa row stored earlier is not
            // counted, and the smb row comes back with source remote.
            var remote = Assert.Single(ActivityRepo.Query(true, null, 10));
            Assert.Equal("remote", remote.Source);
            Assert.Equal("cmd.exe /c", remote.TargetCommandLine);
            Assert.Equal(1, remote.CommandLineState);

            // A notification may send text fields as explicit nulls; they are stored as empty text.
            string nulls = EventLogTests.BlockedRecord.Replace("2026-03-01T10:00:00.000Z", now) + ",\"RemoteIp\":null,\"Method\":null,\"Target\":null";
            // Parse builds the ActivityRecord from the blocked-record text reused from
            // EventLogTests, with its time set to now.
            Assert.Equal(0u, lordaLin.Ipc.BlockNotificationReceiver.Parse(EventLogTests.Notification(nulls), out _, out ActivityRecord blocked));
            Assert.Equal(0u, ActivityRepo.Write(blocked));
            Assert.Equal("", ActivityRepo.Query(true, null, 10).Single(r => r.Actor == "host\\user").RemoteIp);
        }

        [Fact]
        public void ActivityRepoQueryMergesAuthTablesNewestFirstAndClampsTheLimit()
        {
            EventRepo.Initialize(m_dir.File("eventlog.db"));
            DateTime start = DateTime.UtcNow.AddHours(-3);
            // at(h) gives the UTC time h hours after start, which lies three hours back, in the
            // same format the rows use.
            Func<int, string> at = hours => start.AddHours(hours).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // A row past the 180-day retention is purged by the next write.
            Assert.Equal(0u, ActivityRepo.Write(Row("mfa", start.AddDays(-181).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"))));
            Assert.Equal(0u, ActivityRepo.Write(Row("mfa", at(0))));
            Assert.Equal(0u, ActivityRepo.Write(Row("windows_logon", at(1))));
            Assert.Equal(0u, ActivityRepo.Write(Row("smb", at(2), "blocked")));

            // The non-remote query excludes the smb blocked row, and the expired row is already
            // gone. That leaves windows_logon at +1h, then mfa at 0h, newest first.
            var rows = ActivityRepo.Query(false, null, 10);
            Assert.Equal(new[] { "windows", "mfa" }, rows.Select(r => r.Source));
            Assert.Equal("alice", rows[1].MfaUser);
            // A limit of 0 is raised to 1.
            Assert.Single(ActivityRepo.Query(false, null, 0));
            // From start plus 30 minutes, only the windows_logon row at +1h qualifies.
            Assert.Single(ActivityRepo.Query(false, start.AddMinutes(30), 10));
        }
    }
}
