/*
 * Holds the SQL text and string codes that activity log code uses. Schema creates three tables
 * with identical columns, each with a newest-first time index, and Prune cuts each table back to
 * 180 days. Writers pick one of three insert statements and fill its kind, method and result
 * fields from the codes here. Readers use QueryAuth, which merges the first two tables, or
 * QueryRemote. InsertRemote and QueryRemote need two command-line columns that Schema does not
 * create, so the Has/Add pairs must run against the database before either statement is used.
 */
namespace lordaLin.EventLog
{
    // Field contract shared by every activity log writer and reader.
    public static class ActivityLogContract
    {
        // Password/login history uses mfa_auth_logs, Windows logon/logoff
        // history uses windows_session_logs and remote access history uses
        // remote_access_logs.
        public const string Schema =
@"CREATE TABLE IF NOT EXISTS mfa_auth_logs (id INTEGER PRIMARY KEY AUTOINCREMENT,
occurred_at TEXT NOT NULL, kind TEXT NOT NULL, remote_ip TEXT NOT NULL DEFAULT '',
mfa_user TEXT NOT NULL DEFAULT '', login_user TEXT NOT NULL DEFAULT '',
method TEXT NOT NULL DEFAULT '', result TEXT NOT NULL, error_code INTEGER NOT NULL DEFAULT 0,
session_key TEXT NOT NULL DEFAULT '', attempt_id TEXT NOT NULL DEFAULT '',
actor TEXT NOT NULL DEFAULT '', actor_device TEXT NOT NULL DEFAULT '', actor_status INTEGER NOT NULL DEFAULT 0,
share TEXT NOT NULL DEFAULT '', target TEXT NOT NULL DEFAULT '', target_device TEXT NOT NULL DEFAULT '',
target_status INTEGER NOT NULL DEFAULT 0, is_sample INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS idx_mfa_auth_logs_time ON mfa_auth_logs(occurred_at DESC,id DESC);
CREATE TABLE IF NOT EXISTS windows_session_logs (id INTEGER PRIMARY KEY AUTOINCREMENT,
occurred_at TEXT NOT NULL, kind TEXT NOT NULL, remote_ip TEXT NOT NULL DEFAULT '',
mfa_user TEXT NOT NULL DEFAULT '', login_user TEXT NOT NULL DEFAULT '',
method TEXT NOT NULL DEFAULT '', result TEXT NOT NULL, error_code INTEGER NOT NULL DEFAULT 0,
session_key TEXT NOT NULL DEFAULT '', attempt_id TEXT NOT NULL DEFAULT '',
actor TEXT NOT NULL DEFAULT '', actor_device TEXT NOT NULL DEFAULT '', actor_status INTEGER NOT NULL DEFAULT 0,
share TEXT NOT NULL DEFAULT '', target TEXT NOT NULL DEFAULT '', target_device TEXT NOT NULL DEFAULT '',
target_status INTEGER NOT NULL DEFAULT 0, is_sample INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS idx_windows_session_logs_time ON windows_session_logs(occurred_at DESC,id DESC);
CREATE TABLE IF NOT EXISTS remote_access_logs (id INTEGER PRIMARY KEY AUTOINCREMENT,
occurred_at TEXT NOT NULL, kind TEXT NOT NULL, remote_ip TEXT NOT NULL DEFAULT '',
mfa_user TEXT NOT NULL DEFAULT '', login_user TEXT NOT NULL DEFAULT '',
method TEXT NOT NULL DEFAULT '', result TEXT NOT NULL, error_code INTEGER NOT NULL DEFAULT 0,
session_key TEXT NOT NULL DEFAULT '', attempt_id TEXT NOT NULL DEFAULT '',
actor TEXT NOT NULL DEFAULT '', actor_device TEXT NOT NULL DEFAULT '', actor_status INTEGER NOT NULL DEFAULT 0,
share TEXT NOT NULL DEFAULT '', target TEXT NOT NULL DEFAULT '', target_device TEXT NOT NULL DEFAULT '',
target_status INTEGER NOT NULL DEFAULT 0, is_sample INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS idx_remote_access_logs_time ON remote_access_logs(occurred_at DESC,id DESC);";
        /// <summary>
        /// The three DELETE statements sit in one string. The cutoff is built as zero-padded UTC
        /// text with fractional seconds and a trailing Z, and it is compared with occurred_at as a
        /// string, so old rows are found only when occurred_at is stored in that same layout.
        /// </summary>
        public const string Prune =
            "DELETE FROM mfa_auth_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');\n" +
            "DELETE FROM windows_session_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');\n" +
            "DELETE FROM remote_access_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');";

        /// <summary>
        /// Codes for kinds of activity. The kind, method and result columns are free TEXT with no
        /// check constraint, so nothing in the schema rejects a value outside these lists.
        /// </summary>
        public const string Mfa = "mfa";
        public const string WindowsLogon = "windows_logon";
        public const string WindowsLogoff = "windows_logoff";
        public const string RdpLogon = "rdp_logon";
        public const string RdpLogoff = "rdp_logoff";
        public const string Smb = "smb";
        public const string RemoteExecution = "remote_execution";
        public const string RemoteService = "remote_service";
        public const string RemoteTask = "remote_task";
        /// <summary>
        /// Method codes. Recovery appears here beside TOTP and push, while the numeric
        /// AuthenticationMethod enum in the common protocol has only TOTP and push.
        /// </summary>
        public const string Totp = "totp";
        public const string Push = "push";
        public const string Recovery = "recovery";
        /// <summary>
        /// Result codes. The result column is NOT NULL with no default, so every insert must bind
        /// some value for it.
        /// </summary>
        public const string Success = "success";
        public const string Failure = "failure";
        public const string Canceled = "canceled";
        public const string Timeout = "timeout";
        public const string Error = "error";
        public const string Blocked = "blocked";
        public const string Logon = "logon";
        public const string Logoff = "logoff";
        /// <summary>
        /// This is a field name, not a stored code; it matches the name of the common protocol's
        /// AuthenticationMethod enum.
        /// </summary>
        public const string MethodField = "AuthenticationMethod";
        /// <summary>
        /// Lists every column except id, so column defaults never apply. Each of the 18
        /// placeholders must be bound to a non-null value, or the NOT NULL constraints reject the
        /// row.
        /// </summary>
        public const string InsertMfa =
            "INSERT INTO mfa_auth_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample) " +
            "VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample);";
        /// <summary>
        /// Uses the same columns and placeholders as InsertMfa, so one parameter set works for
        /// either table.
        /// </summary>
        public const string InsertWindows =
            "INSERT INTO windows_session_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample) " +
            "VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample);";
        /// <summary>
        /// Adds target_command_line and command_line_state, for 20 placeholders in all; it fails on
        /// a table until the migration statements below have added those columns.
        /// </summary>
        public const string InsertRemote =
            "INSERT INTO remote_access_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample,target_command_line,command_line_state) " +
            "VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample,@target_command_line,@command_line_state);";
        // Auth only: no remote access row is included.
        public const string QueryAuth =
            "SELECT * FROM (SELECT 'mfa' AS source,id,occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample FROM mfa_auth_logs " +
            "UNION ALL SELECT 'windows' AS source,id,occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample FROM windows_session_logs) " +
            "WHERE occurred_at>=@from ORDER BY occurred_at DESC,source,id DESC LIMIT @limit;";
        public const string QueryRemote =
"SELECT 'remote' AS source,id,occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample,target_command_line,command_line_state FROM remote_access_logs WHERE occurred_at>=@from ORDER BY occurred_at DESC,id DESC LIMIT @limit;";

        // Forward migration for a remote_access_logs table created by an earlier build.
        public const string HasCommandLine =
            "SELECT 1 FROM pragma_table_info('remote_access_logs') WHERE name='target_command_line';";
        /// <summary>
        /// Run only when HasCommandLine returns no row, because SQLite rejects adding a column that
        /// already exists. SQLite accepts NOT NULL on an added column only with a non-null default,
        /// and existing rows take the empty string.
        /// </summary>
        public const string AddCommandLine =
            "ALTER TABLE remote_access_logs ADD COLUMN target_command_line TEXT NOT NULL DEFAULT '';";
        /// <summary>
        /// Each column is checked on its own, so a table that already has the first column still
        /// gets the second.
        /// </summary>
        public const string HasCommandLineState =
            "SELECT 1 FROM pragma_table_info('remote_access_logs') WHERE name='command_line_state';";
        /// <summary>
        /// Existing rows get state 0 when the column is added.
        /// </summary>
        public const string AddCommandLineState =
            "ALTER TABLE remote_access_logs ADD COLUMN command_line_state INTEGER NOT NULL DEFAULT 0;";
        public const int CommandLineCapacity = 2048;
        /// <summary>
        /// These are the integers for command_line_state. 0 is also the column default, so rows
        /// written before the migration and rows that never set a state both read as unavailable.
        /// </summary>
        public const int CommandLineUnavailable = 0;
        public const int CommandLineComplete = 1;
        public const int CommandLineTruncated = 2;
        public const int CommandLineInvalid = 3;
    }
}
