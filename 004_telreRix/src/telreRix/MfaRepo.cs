/*
 * Runs read-only queries against the local SQLite MFA database and returns user rows joined with
 * their supported authentication methods. Initialize must run first to set the database path under
 * the common application data folder. Until then every query fails inside its own try and yields
 * an empty list or 0. GetUsers and CountUsers use the same keyword filter, so a page and its total
 * agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using telreRix.Models;

namespace telreRix
{
    public sealed class MfaRepo
    {
        public static readonly string MfaDbName = "mfa.db";
        private string m_dbPath;
        private SqliteDB m_db;

        public MfaRepo()
        {
        }

        public void Initialize()
        {
            m_dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenteRix", "SELTEZA Access", MfaDbName);
            m_db = new SqliteDB(m_dbPath);
        }

        private SqliteDB GetDB()
        {
            if (m_db == null)
            {
                throw new InvalidOperationException("EventRepo is not initialized.");
            }
            return m_db;
        }

        public List<MfaUserInfo> GetUsers(string keyword, int pageIndex, int pageSize)
        {
            var results = new List<MfaUserInfo>();
            // Any failure, including one thrown while converting a row, ends the loop and returns
            // the rows gathered so far.
            try
            {
                // Out-of-range paging falls back to page 1 and 10 rows. For example, page 3 of
                // size 20 gives offset 40, which is rows 41 to 60. The product uses unchecked int
                // arithmetic, so very large values wrap.
                if (pageIndex < 1)
                {
                    pageIndex = 1;
                }
                if (pageSize < 1)
                {
                    pageSize = 10;
                }
                int offset = (pageIndex - 1) * pageSize;
                var db = GetDB();
                // The left join keeps users without an auth-method row and, through COALESCE,
                // reports them as TOTP-capable and not push-capable.
                var query = "SELECT u.UserId, u.Enabled, u.CreatedAt, " +
                            "COALESCE(a.SupportsTotp, 1) AS SupportsTotp, " +
                            "COALESCE(a.SupportsPush, 0) AS SupportsPush " +
                            "FROM UserMfa AS u " +
                            "LEFT JOIN MfaUserAuthMethod AS a ON a.UserId = u.UserId " +
                            "WHERE (@keyword = '' OR u.UserId LIKE @likeKeyword) " +
                            "ORDER BY u.CreatedAt DESC " +
                            "LIMIT @limit OFFSET @offset;";
                // An empty keyword matches every user. Otherwise the keyword is wrapped in % for a
                // substring match, and any % or _ it contains also acts as a wildcard.
                var parameters = new Dictionary<string, object>
                {
                    { "@keyword", keyword ?? string.Empty },
                    { "@likeKeyword", "%" + (keyword ?? string.Empty) + "%" },
                    { "@limit", pageSize },
                    { "@offset", offset },
                };
                var rows = db.ExecuteQuery(query, parameters);
                foreach (DataRow row in rows.Rows)
                {
                    results.Add(ToMfaUserInfo(row));
                }
            }
            catch
            {
            }
            return results;
        }

        public int CountUsers(string keyword)
        {
            try
            {
                var query = "SELECT COUNT(*) AS cnt FROM UserMfa " +
                            "WHERE (@keyword = '' OR UserId LIKE @likeKeyword);";
                var parameters = new Dictionary<string, object>
                {
                    { "@keyword", keyword ?? string.Empty },
                    { "@likeKeyword", "%" + (keyword ?? string.Empty) + "%" },
                };
                var rows = GetDB().ExecuteQuery(query, parameters);
                // Zero rows or any error returns 0. This count reads UserMfa alone, without the
                // auth-method join.
                if (rows.Rows.Count == 0)
                {
                    return 0;
                }
                return Convert.ToInt32(rows.Rows[0]["cnt"]);
            }
            catch
            {
                return 0;
            }
        }

        private static MfaUserInfo ToMfaUserInfo(DataRow row)
        {
            string createdAt = string.Empty;
            try
            {
                // Parsed with the current culture. A value carrying an offset or Z suffix is
                // normalized to UTC before ToLocalTime shifts it to this machine's zone. An
                // unreadable value leaves CreatedAt empty instead of failing the row.
                var utcTime = DateTime.Parse(row["CreatedAt"]?.ToString() ?? string.Empty, null, DateTimeStyles.AdjustToUniversal);
                createdAt = utcTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch
            {
            }

            // The flag conversions are not guarded here, so a null or non-numeric column throws to
            // the calling query.
            return new MfaUserInfo
            {
                UserId = row["UserId"]?.ToString() ?? string.Empty,
                Enabled = Convert.ToInt32(row["Enabled"]) != 0,
                CreatedAt = createdAt,
                SupportsTotp = Convert.ToInt32(row["SupportsTotp"]) != 0,
                SupportsPush = Convert.ToInt32(row["SupportsPush"]) != 0,
            };
        }

        public List<MfaUserInfo> SearchUsers(string userId)
        {
            var results = new List<MfaUserInfo>();
            try
            {
                var db = GetDB();
                var query = "SELECT u.UserId, u.Enabled, u.CreatedAt, " +
                            "COALESCE(a.SupportsTotp, 1) AS SupportsTotp, " +
                            "COALESCE(a.SupportsPush, 0) AS SupportsPush " +
                            "FROM UserMfa AS u " +
                            "LEFT JOIN MfaUserAuthMethod AS a ON a.UserId = u.UserId " +
                            "WHERE u.UserId LIKE @userId COLLATE NOCASE " +
                            "ORDER BY u.UserId;";
                // An unpaged substring search, case-insensitive through COLLATE NOCASE and ordered
                // by user id. A null userId concatenates as empty and matches every user.
                var parameters = new Dictionary<string, object>
                {
                    { "@userId", "%" + userId + "%" }
                };
                var rows = db.ExecuteQuery(query, parameters);
                foreach (DataRow row in rows.Rows)
                {
                    results.Add(ToMfaUserInfo(row));
                }
            }
            catch
            {
            }
            return results;
        }
    }
}
