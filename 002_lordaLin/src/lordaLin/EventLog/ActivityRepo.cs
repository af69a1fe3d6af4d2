/*
 * Stores activity records in a SQLite database across three tables: MFA authentication, Windows
 * session and remote access. Write picks the table from the record's Kind, and Query reads rows
 * back newest first. Initialize must run first, because it sets the shared connection. Until then,
 * Write returns 6 and Query returns an empty list. Initialize creates the tables and indexes, adds
 * two command-line columns to remote_access_logs when they are absent, and deletes rows older than
 * 180 days. Write repeats that deletion before every insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace lordaLin.EventLog
{
    public static class ActivityRepo
    {
        /// <summary>
        /// Shared connection, null until Initialize runs; Write and Query test it before touching
        /// the database.
        /// </summary>
        static SqliteDB s_db;
        public static void Initialize(string path)
        {
            s_db=new SqliteDB(path);
            // Short-circuit || runs these in order: the column migration only after table creation
            // succeeds, and pruning only after migration succeeds. Any failure logs one error but
            // leaves s_db set, so later calls still use it. Pruning compares occurred_at as text
            // against an ISO-style UTC string (YYYY-MM-DDTHH:MM:SS.SSSZ), so rows age out
            // correctly only when occurred_at is written in that same format.
            if(!s_db.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS mfa_auth_logs (id INTEGER PRIMARY KEY AUTOINCREMENT,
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
CREATE INDEX IF NOT EXISTS idx_remote_access_logs_time ON remote_access_logs(occurred_at DESC,id DESC);")||!ensureCommandLineSchema()||!s_db.ExecuteNonQuery(@"DELETE FROM mfa_auth_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');
DELETE FROM windows_session_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');
DELETE FROM remote_access_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');"))
            {
                Logger.Error("Activity log schema initialization failed.");
            }
        }

        static bool ensureCommandLineSchema()
        {
            foreach(var migration in new[]{
                new[]{@"SELECT 1 FROM pragma_table_info('remote_access_logs') WHERE name='target_command_line';",@"ALTER TABLE remote_access_logs ADD COLUMN target_command_line TEXT NOT NULL DEFAULT '';"},
                new[]{@"SELECT 1 FROM pragma_table_info('remote_access_logs') WHERE name='command_line_state';",@"ALTER TABLE remote_access_logs ADD COLUMN command_line_state INTEGER NOT NULL DEFAULT 0;"}})
                if(s_db.ExecuteQuery(migration[0]).Rows.Count==0&&!s_db.ExecuteNonQuery(migration[1])&&s_db.ExecuteQuery(migration[0]).Rows.Count==0)return false;
            return true;
        }

        /// <summary>
        /// Returns 0 on success. Returns 6 before Initialize, and 13 for a null row, empty
        /// OccurredAt or Result, unknown Kind or bad command-line fields. Returns 206 when an actor
        /// or target field is too long, and 4313 when pruning or the insert fails.
        /// </summary>
        public static uint Write(ActivityRecord row)
        {
            if(s_db==null)return 6u;
            if(row==null||string.IsNullOrEmpty(row.OccurredAt)||string.IsNullOrEmpty(row.Result))return 13u;
            // "mfa" goes to mfa_auth_logs. The four Windows/RDP logon and logoff kinds go to
            // windows_session_logs, and the four remote kinds go to remote_access_logs. Any other
            // Kind, including null, leaves sql null. Only the remote insert names the two
            // command-line columns.
            string sql=row.Kind=="mfa"
                ?"INSERT INTO mfa_auth_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample) VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample);"
                :(row.Kind=="windows_logon"||row.Kind=="windows_logoff"||row.Kind=="rdp_logon"||row.Kind=="rdp_logoff"
                ?"INSERT INTO windows_session_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample) VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample);"
                :(row.Kind=="smb"||row.Kind=="remote_execution"||row.Kind=="remote_service"||row.Kind=="remote_task"
                ?"INSERT INTO remote_access_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample,target_command_line,command_line_state) VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample,@target_command_line,@command_line_state);":null));
            if(sql==null)return 13u;
            // CommandLineState must be 0 to 3 and TargetCommandLine shorter than 2048 characters.
            // States 0 and 3 also require an empty command line. For example, state 3 with "cmd /c
            // dir" returns 13, while state 1 with the same text passes. The check applies to every
            // Kind, though only remote rows store these fields.
            if((row.TargetCommandLine?.Length??0)>=2048||row.CommandLineState<0||row.CommandLineState>3||((row.CommandLineState==0||row.CommandLineState==3)&&!string.IsNullOrEmpty(row.TargetCommandLine)))return 13u;
            // Actor, ActorDevice, Target and TargetDevice must each be under 1024 characters; null
            // passes as empty.
            foreach(var value in new[]{row.Actor,row.ActorDevice,row.Target,row.TargetDevice})if(value!=null&&value.Length>=1024)return 206u;
            // Null optional strings become "" to satisfy the NOT NULL columns. OccurredAt and
            // Result are already known non-empty, and Kind matched a table. IsSample is stored as
            // 1 or 0.
            var p=new Dictionary<string,object>{
                ["@occurred_at"]=row.OccurredAt,["@kind"]=row.Kind,["@remote_ip"]=row.RemoteIp??"",["@mfa_user"]=row.MfaUser??"",["@login_user"]=row.LoginUser??"",
                ["@method"]=row.Method??"",["@result"]=row.Result,["@error_code"]=row.ErrorCode,["@session_key"]=row.SessionKey??"",["@attempt_id"]=row.AttemptId??"",
                ["@actor"]=row.Actor??"",["@actor_device"]=row.ActorDevice??"",["@actor_status"]=row.ActorStatus,["@share"]=row.Share??"",["@target"]=row.Target??"",["@target_device"]=row.TargetDevice??"",
                ["@target_status"]=row.TargetStatus,["@is_sample"]=row.IsSample?1:0};
            // The remote insert is recognised by comparing against the same SQL text, so the two
            // literals must stay identical. Only that statement has placeholders for these two
            // parameters.
            if(sql=="INSERT INTO remote_access_logs (occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample,target_command_line,command_line_state) VALUES (@occurred_at,@kind,@remote_ip,@mfa_user,@login_user,@method,@result,@error_code,@session_key,@attempt_id,@actor,@actor_device,@actor_status,@share,@target,@target_device,@target_status,@is_sample,@target_command_line,@command_line_state);")
            {p["@target_command_line"]=row.TargetCommandLine??"";p["@command_line_state"]=row.CommandLineState;}
            // Old rows are pruned before each insert. If pruning fails, && skips the insert and
            // the call returns 4313.
            return s_db.ExecuteNonQuery(@"DELETE FROM mfa_auth_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');
DELETE FROM windows_session_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');
DELETE FROM remote_access_logs WHERE occurred_at < strftime('%Y-%m-%dT%H:%M:%fZ','now','-180 days');")&&s_db.ExecuteNonQuery(sql,p)?0u:4313u;
        }

        /// <summary>
        /// With remote true, reads only remote_access_logs; otherwise merges MFA and Windows rows
        /// with UNION ALL. A null from becomes "", and every text value compares &gt;= "", so no
        /// rows are filtered out. limit is clamped to 1..1000: 0 becomes 1 and 5000 becomes 1000.
        /// </summary>
        public static List<ActivityRecord> Query(bool remote,DateTime? from,int limit)
        {
            var list=new List<ActivityRecord>();
            if(s_db==null)return list;
            // The merged query sorts by time, then source, then id. Rows with equal timestamps
            // therefore list 'mfa' before 'windows', and ids, which can repeat across tables,
            // still get a fixed order. The source column records which table each row came from.
            string sql=remote
                ?
                "SELECT 'remote' AS source,id,occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample,target_command_line,command_line_state FROM remote_access_logs WHERE occurred_at>=@from ORDER BY occurred_at DESC,id DESC LIMIT @limit;"
                :"SELECT * FROM (SELECT 'mfa' AS source,id,occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample FROM mfa_auth_logs UNION ALL SELECT 'windows' AS source,id,occurred_at,kind,remote_ip,mfa_user,login_user,method,result,error_code,session_key,attempt_id,actor,actor_device,actor_status,share,target,target_device,target_status,is_sample FROM windows_session_logs) WHERE occurred_at>=@from ORDER BY occurred_at DESC,source,id DESC LIMIT @limit;";
            // from is formatted as given, with a literal Z and no time-zone conversion, so it must
            // already be UTC to compare like with like. Integer columns go through Convert because
            // SQLite returns them as 64-bit values. Non-remote rows get "" and 0 for the
            // command-line fields, which their query does not select.
            foreach(DataRow dr in s_db.ExecuteQuery(sql,new Dictionary<string,object>{["@from"]=from?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",CultureInfo.InvariantCulture)??"",["@limit"]=Math.Max(1,Math.Min(limit,1000))}).Rows)
                list.Add(new ActivityRecord{Source=(string)dr["source"],Id=Convert.ToInt64(dr["id"]),OccurredAt=(string)dr["occurred_at"],Kind=(string)dr["kind"],RemoteIp=(string)dr["remote_ip"],MfaUser=(string)dr["mfa_user"],LoginUser=(string)dr["login_user"],Method=(string)dr["method"],Result=(string)dr["result"],ErrorCode=Convert.ToInt64(dr["error_code"]),SessionKey=(string)dr["session_key"],AttemptId=(string)dr["attempt_id"],Actor=(string)dr["actor"],ActorDevice=(string)dr["actor_device"],ActorStatus=Convert.ToInt64(dr["actor_status"]),Share=(string)dr["share"],Target=(string)dr["target"],TargetDevice=(string)dr["target_device"],TargetStatus=Convert.ToInt64(dr["target_status"]),TargetCommandLine=remote?(string)dr["target_command_line"]:"",CommandLineState=remote?Convert.ToInt64(dr["command_line_state"]):0,IsSample=Convert.ToInt32(dr["is_sample"])!=0});
            return list;
        }
    }
}
