/*
 * Stores operational events in a SQLite table: an integer component, level and message id, plus a
 * JSON array of string arguments, with the time stamped by the database. Initialize must run
 * first. It opens the database, sets up ActivityRepo on the same file, creates the schema and
 * deletes old rows already covered by the upload-state row. Info, Warn and Error serialize their
 * arguments and call TryWrite. When an auth-result event is stored, a named global kernel event is
 * also signalled to request an upload. GetRecent and Query return rows newest first, and Query
 * leaves out the dedicated ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace lordaLin.EventLog
{
    /// <summary>
    /// Writes operational event-log rows to the helper-owned <c>eventlog.db</c>.
    /// </summary>
    public static class EventRepo
    {
        public static readonly string EventLogDbName = "eventlog.db";
        /// <summary>
        /// The Global\ prefix puts this name in the namespace shared by all sessions, so a service
        /// and a user process see the same event.
        /// </summary>
        private const string EventLogUploadEventName =
            @"Global\FenteRix.nscAgent.nssaccess.EventLogUpload";
        /// <summary>
        /// Win32 EVENT_MODIFY_STATE, the access right SetEvent needs.
        /// </summary>
        private const uint EventModifyState = 0x0002;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeWaitHandle OpenEvent(
            uint desiredAccess,
            bool inheritHandle,
            string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(SafeWaitHandle eventHandle);

        /// <summary>
        /// Both fields are set only by Initialize and shared by every call. Until Initialize runs,
        /// m_db is null.
        /// </summary>
        private static string m_dbPath;
        private static SqliteDB m_db;

        /// <summary>
        /// event_log_upload_state can hold at most one row, because the CHECK allows only singleton
        /// = 1. accepted_through_index is the highest event id counted as accepted. created_at
        /// defaults to whole-second UTC text ending in Z.
        /// </summary>
        private const string CreateTableSql = @"
            CREATE TABLE IF NOT EXISTS event_logs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                created_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%SZ','now')),
                component INTEGER NOT NULL DEFAULT 0,
                level INTEGER NOT NULL DEFAULT 0,
                message_id INTEGER NOT NULL DEFAULT 0,
                params TEXT NOT NULL DEFAULT ''
            );

            CREATE TABLE IF NOT EXISTS event_log_upload_state (
                singleton INTEGER PRIMARY KEY CHECK(singleton = 1),
                log_instance_id TEXT NOT NULL,
                accepted_through_index INTEGER NOT NULL DEFAULT 0
            );

            CREATE INDEX IF NOT EXISTS idx_event_logs_created_at
            ON event_logs(created_at DESC);

            CREATE INDEX IF NOT EXISTS idx_event_logs_component_created_at
            ON event_logs(component, created_at DESC);

            CREATE INDEX IF NOT EXISTS idx_event_logs_level_created_at
            ON event_logs(level, created_at DESC);
            ";

        /// <summary>
        /// Eleven ids that Query always leaves out. IsGeneralEvent reports true for any id not
        /// listed here.
        /// </summary>
        private static readonly EventLogMessageId[] DedicatedEvents =
        {
            EventLogMessageId.EVENT_LOG_AUTH_STARTED,
            EventLogMessageId.EVENT_LOG_AUTH_SUCCESS,
            EventLogMessageId.EVENT_LOG_AUTH_FAILED,
            EventLogMessageId.EVENT_LOG_RECOVERY_CODE_USED,
            EventLogMessageId.EVENT_LOG_RECOVERY_CODE_FAILED,
            EventLogMessageId.EVENT_LOG_AUTH_RESULT,
            EventLogMessageId.EVENT_LOG_PUSH_AUTH_CANCELED_BY_USER,
            EventLogMessageId.EVENT_LOG_RDP_SESSION_LOGGED_OFF,
            EventLogMessageId.EVENT_LOG_SMB_EXECUTION_BLOCKED,
            EventLogMessageId.EVENT_LOG_REMOTE_EXECUTION_BLOCKED,
            EventLogMessageId.EVENT_LOG_REMOTE_TASK_BLOCKED,
        };

        public static bool IsGeneralEvent(EventLogMessageId id)
        {
            return !DedicatedEvents.Contains(id);
        }

        /// <summary>
        /// Initializes the event log repository and creates its schema when needed.
        /// </summary>
        /// <param name="dbPath">Full path to the event log SQLite database.</param>
        public static void Initialize(string dbPath)
        {
            // Blank paths are rejected before any state changes, so a failed call leaves an
            // earlier setup in place.
            if (string.IsNullOrWhiteSpace(dbPath))
            {
                throw new ArgumentException("dbPath is empty.", nameof(dbPath));
            }

            m_dbPath = dbPath;
            m_db = new SqliteDB(m_dbPath);
            // ActivityRepo gets the same file. This call is outside the try block, so an exception
            // from it reaches the caller.
            ActivityRepo.Initialize(dbPath);

            try
            {
                // A false result is only logged; the prune below still runs.
                if (!m_db.ExecuteNonQuery(CreateTableSql))
                {
                    Logger.Error("EventRepo.Initialize failed to create the event log schema.");
                }

                // Delete only rows that already passed the upload ACK and are older
                // than 180 days, so unacknowledged history is retained.
                m_db.ExecuteNonQuery(
                    "DELETE FROM event_logs WHERE created_at < datetime('now', '-180 days') " +
                    "AND id <= COALESCE((SELECT accepted_through_index FROM event_log_upload_state WHERE singleton = 1), 0);");
            }
            catch (Exception ex)
            {
                Logger.Error($"EventRepo.Initialize failed. {ex}");
            }
        }

        /// <summary>
        /// Throws when Initialize has not run. TryWrite and GetRecent catch this and report failure
        /// instead of letting it through.
        /// </summary>
        private static SqliteDB GetDB()
        {
            if (m_db == null)
            {
                throw new InvalidOperationException("EventRepo is not initialized.");
            }

            return m_db;
        }

        /// <summary>
        /// Info, Warn and Error differ only in the level they pass to Insert.
        /// </summary>
        public static void Info(
            EventLogComponent component,
            EventLogMessageId messageId,
            params string[] args)
        {
            Insert(component, EventLogLevel.Info, messageId, args);
        }

        public static void Warn(
            EventLogComponent component,
            EventLogMessageId messageId,
            params string[] args)
        {
            Insert(component, EventLogLevel.Warn, messageId, args);
        }

        public static void Error(
            EventLogComponent component,
            EventLogMessageId messageId,
            params string[] args)
        {
            Insert(component, EventLogLevel.Error, messageId, args);
        }

        private static void Insert(
            EventLogComponent component,
            EventLogLevel level,
            EventLogMessageId messageId,
            params string[] args)
        {
            // A null args array is stored as "[]". Arguments ("a", "b") are stored as ["a","b"].
            string parameters = JsonConvert.SerializeObject(args ?? new string[0]);
            // && short-circuits, so an upload is requested only for an auth-result event and only
            // after its row was written.
            if (TryWrite(component, level, messageId, parameters) &&
                messageId == EventLogMessageId.EVENT_LOG_AUTH_RESULT)
            {
                RequestImmediateUpload();
            }
        }

        /// <summary>
        /// Best effort only. If no process has created the named event, OpenEvent returns an
        /// invalid handle and nothing is signalled. Every exception is swallowed, and the SetEvent
        /// result is ignored.
        /// </summary>
        private static void RequestImmediateUpload()
        {
            try
            {
                using (SafeWaitHandle handle = OpenEvent(
                    EventModifyState,
                    false,
                    EventLogUploadEventName))
                {
                    if (handle != null && !handle.IsInvalid)
                    {
                        SetEvent(handle);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one event row and reports whether the row was persisted.
        /// </summary>
        /// <param name="component">Event category.</param>
        /// <param name="level">Event severity.</param>
        /// <param name="messageId">Localized message identifier.</param>
        /// <param name="parameters">Serialized JSON string-array arguments.</param>
        /// <returns>True when the row was inserted.</returns>
        public static bool TryWrite(
            EventLogComponent component,
            EventLogLevel level,
            EventLogMessageId messageId,
            string parameters)
        {
            try
            {
                // created_at is not bound, so the column default stamps each row with the
                // database's current UTC time.
                const string sql =
                    "INSERT INTO event_logs (component, level, message_id, params) " +
                    "VALUES (@component, @level, @message_id, @params);";
                var values = new Dictionary<string, object>
                {
                    { "@component", (int)component },
                    { "@level", (int)level },
                    { "@message_id", (int)messageId },
                    { "@params", parameters ?? string.Empty }
                };

                // A false result and an exception, including the one GetDB throws before
                // Initialize, both end in a log entry and a false return.
                bool inserted = GetDB().ExecuteNonQuery(sql, values);
                if (!inserted)
                {
                    Logger.Error(
                        $"EventRepo.TryWrite failed. component={component}, " +
                        $"level={level}, messageId={messageId}");
                }

                return inserted;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    $"EventRepo.TryWrite failed. component={component}, " +
                    $"level={level}, messageId={messageId}, error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Unlike Query, this includes the dedicated events. Any failure is swallowed, so the
        /// result may be empty, or partial if the failure happens partway through reading the rows.
        /// </summary>
        public static List<EventLogItem> GetRecent(int limit)
        {
            List<EventLogItem> items = new List<EventLogItem>();

            try
            {
                const string sql = "SELECT id, created_at, component, level, message_id, params " +
                                    "FROM event_logs ORDER BY created_at DESC, id DESC LIMIT @limit;";
                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    { "@limit", limit }
                };
                DataTable table = GetDB().ExecuteQuery(sql, param);

                foreach (DataRow row in table.Rows)
                {
                    items.Add(ToEventLogItem(row));
                }
            }
            catch { }

            return items;
        }

        public static List<EventLogItem> Query(
            EventLogComponent? component,
            EventLogLevel? level,
            DateTime? fromTime,
            int limit)
        {
            List<EventLogItem> items = new List<EventLogItem>();
            // WHERE 1=1 lets every later filter begin with AND. Only fixed placeholders are added
            // to the SQL text, and all values are bound as parameters.
            string sql = "SELECT id, created_at, component, level, message_id, params FROM event_logs WHERE 1=1 ";
            Dictionary<string, object> param = new Dictionary<string, object>();

            List<string> excludePlaceHolders = new List<string>();
            // With the eleven dedicated ids, the filter becomes NOT IN
            // (@dedicated0,...,@dedicated10).
            for (int i = 0; i < DedicatedEvents.Length; i++)
            {
                string placeHolder = "@dedicated" + i;
                excludePlaceHolders.Add(placeHolder);
                param[placeHolder] = (int)DedicatedEvents[i];
            }
            sql += "AND message_id NOT IN (" + string.Join(",", excludePlaceHolders) + ") ";

            if (component.HasValue)
            {
                sql += "AND component=@component ";
                param["@component"] = (int)component.Value;
            }
            if (level.HasValue)
            {
                sql += "AND level=@level ";
                param["@level"] = (int)level.Value;
            }
            if (fromTime.HasValue)
            {
                sql += "AND created_at >= @fromTime ";
                // The time is converted to UTC and formatted like the created_at default, so the
                // text comparison follows time order. For example, 09:00 local time at UTC+9
                // becomes T00:00:00Z.
                param["@fromTime"] = fromTime.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            }

            sql += "ORDER BY created_at DESC, id DESC LIMIT @limit";
            param["@limit"] = limit;

            // Query has no try/catch, so database errors reach the caller, unlike GetRecent.
            DataTable table = m_db.ExecuteQuery(sql, param);
            foreach (DataRow row in table.Rows)
            {
                items.Add(ToEventLogItem(row));
            }

            return items;
        }

        /// <summary>
        /// The Convert calls accept whatever integer type the driver returns. Enum casts do not
        /// check the value, so an unknown number becomes an unnamed enum value.
        /// </summary>
        private static EventLogItem ToEventLogItem(DataRow row)
        {
            return new EventLogItem
            {
                Id = Convert.ToInt64(row["id"]),
                CreatedAt = Convert.ToString(row["created_at"]),
                Component = (EventLogComponent)Convert.ToInt32(row["component"]),
                Level = (EventLogLevel)Convert.ToInt32(row["level"]),
                MessageId = (EventLogMessageId)Convert.ToInt32(row["message_id"]),
                Parameters = Convert.ToString(row["params"])
            };
        }
    }
}
