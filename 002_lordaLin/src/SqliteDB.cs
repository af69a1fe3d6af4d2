/*
 * Runs SQL against a SQLite file. Each call opens its own connection, binds named parameters,
 * executes once and disposes everything, so no connection outlives a call. Exceptions are logged
 * and mapped to false, an empty DataTable or default(T), so callers cannot tell an error from an
 * empty result without the log.
 */
using lordaLin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

public sealed class SqliteDB : IDisposable
{
    private readonly string m_connectionString;

    public SqliteDB(string dbPath)
    {
        // WAL journaling lets readers proceed while a write is in progress.
        m_connectionString = "Data Source=" + dbPath + ";Version=3;Journal Mode=WAL;Busy Timeout=5000;";
    }

    private static void AddParameters(SQLiteCommand cmd, Dictionary<string, object> parameters)
    {
        if (parameters == null)
        {
            return;
        }

        foreach (var item in parameters)
        {
            // Null values bind as DBNull.Value, i.e. SQL NULL; keys must match the parameter names
            // in the SQL text.
            cmd.Parameters.AddWithValue(item.Key, item.Value ?? DBNull.Value);
        }
    }

    public bool ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
    {
        try
        {
            using (var conn = new SQLiteConnection(m_connectionString))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                AddParameters(cmd, parameters);
                // Zero affected rows still returns true, so an UPDATE that matches nothing is not
                // a failure.
                return cmd.ExecuteNonQuery() >= 0;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("ExecuteNonQuery failed. error=" + ex.Message);
            return false;
        }
    }

    public DataTable ExecuteQuery(string sql, Dictionary<string, object> parameters = null)
    {
        try
        {
            using (var conn = new SQLiteConnection(m_connectionString))
            using (var cmd = new SQLiteCommand(sql, conn))
            using (var adapter = new SQLiteDataAdapter(cmd))
            {
                conn.Open();
                AddParameters(cmd, parameters);

                var dt = new DataTable();
                adapter.Fill(dt);
                return dt;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("ExecuteQuery failed. error=" + ex.Message);
            return new DataTable();
        }
    }

    public T ExecuteScalar<T>(string sql, Dictionary<string, object> parameters = null)
    {
        try
        {
            using (var conn = new SQLiteConnection(m_connectionString))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                AddParameters(cmd, parameters);
                var result = cmd.ExecuteScalar();
                // No row or a NULL cell gives default(T), e.g. 0 for int.
                if (result == null || result == DBNull.Value)
                {
                    return default(T);
                }

                // Example: COUNT(*) comes back as a long, and ExecuteScalar<int> converts it to
                // int here.
                return (T)Convert.ChangeType(result, typeof(T));
            }
        }
        catch (Exception ex)
        {
            Logger.Error("ExecuteScalar failed. error=" + ex.Message);
            return default(T);
        }
    }

    /// <summary>
    /// Nothing to release: every method disposes its own connection before returning.
    /// </summary>
    public void Dispose()
    {
    }
}
