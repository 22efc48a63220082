// Stand-in for SQL Server: opens a database's SQLite file, made from the schema script the first time.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Database
    {
        private static readonly object CreateLock = new object();

        public static SqliteConnection Open(string folder, string name, string schema)
        {
            lock (CreateLock)
            {
                string path = Path.Combine(folder, name + ".db");
                bool isNew = !File.Exists(path);
                SqliteConnection db = new SqliteConnection("Data Source=" + path);
                db.Open();
                // getdate gives text, not a datetime; scope_identity is the connection's last
                // rowid, 0 rather than SQL Server's NULL before any insert.
                db.CreateFunction("getdate", () => Executor.FormatDate(DateTime.Now));
                db.CreateFunction("scope_identity", () => SQLitePCL.raw.sqlite3_last_insert_rowid(db.Handle));
                using (SqliteCommand pragma = db.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;";
                    pragma.ExecuteNonQuery();
                }
                if (isNew)
                {
                    using SqliteTransaction tx = db.BeginTransaction();
                    if (new Executor(db, tx, new TokenWriter()).Run(schema, new Dictionary<string, object>(), out string error))
                        throw new InvalidDataException("The schema script failed: " + error);
                    tx.Commit();
                }
                return db;
            }
        }
    }
}
