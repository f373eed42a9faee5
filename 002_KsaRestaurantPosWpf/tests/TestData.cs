using System;
using System.IO;
using System.Reflection;
using System.Threading;
using KsaRestaurantPos.Wpf.Services.Database;
using Microsoft.Data.Sqlite;
using Npgsql;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    /// <summary>
    /// Tests that create a DatabaseService (through TestStore) belong to this collection: the per-user
    /// folders are process-wide, so these tests run one at a time, after the parallel ones.
    /// </summary>
    [CollectionDefinition("DatabaseService", DisableParallelization = true)]
    public class DatabaseServiceCollection { }

    /// <summary>
    /// A DatabaseService in a data folder of its own, created the way MainWindow creates it. The
    /// service keeps its SQLite file and backups under ApplicationData and dbconfig.json (and the
    /// licence file) under LocalApplicationData; on Linux .NET takes those from XDG_CONFIG_HOME and
    /// XDG_DATA_HOME, which are pointed at a new folder here and stay so until the next TestStore.
    /// PostgreSQL comes from POS_TEST_PG, with a database of the store's own that Dispose drops.
    /// </summary>
    public sealed class TestStore : IDisposable
    {
        public string Folder { get; }
        /// <summary>Null for a SQLite store.</summary>
        public string? PgDatabase { get; }
        public DatabaseService Db { get; private set; } = null!;
        public string SqlitePath => Path.Combine(Folder, "config", "FenroDexRestaurant", "pos_data.db");

        /// <param name="engine">"Sqlite" or "PostgreSql", saved as the configured engine.</param>
        /// <param name="start">False leaves Db unset, so the caller can prepare first and call Start.</param>
        public TestStore(string engine, bool start = true)
        {
            Folder = Path.Combine(Path.GetTempPath(), "pos-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            Directory.CreateDirectory(Path.Combine(Folder, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            DbConfig cfg;
            if (engine == "Sqlite") cfg = new DbConfig { Engine = "Sqlite" };
            else { PgDatabase = NewPgDatabaseName(); cfg = PgConfig(PgDatabase); }
            cfg.Save();
            if (start) Start();
        }

        /// <summary>
        /// Starts (or restarts) the service on this store's folder. A start on PostgreSQL copies the
        /// local rows up in the background; this waits (up to 10 s) until that pass has set its
        /// cursor, so a test's own deletes and wipes don't race with it.
        /// </summary>
        public DatabaseService Start()
        {
            Db = new DatabaseService();
            var cursor = typeof(DatabaseService).GetField("_lastSyncTimestamp", BindingFlags.NonPublic | BindingFlags.Instance)!;
            for (int i = 0; i < 100 && Db.IsPostgresActive && (long)cursor.GetValue(Db)! == 0; i++) Thread.Sleep(100);
            return Db;
        }

        public static string NewPgDatabaseName() => "pos_test_" + Guid.NewGuid().ToString("N");

        /// <summary>The POS_TEST_PG connection string; a test that needs it fails when it is unset.</summary>
        public static string PgConnectionString(string? database = null)
        {
            var cs = Environment.GetEnvironmentVariable("POS_TEST_PG");
            if (string.IsNullOrWhiteSpace(cs)) throw new InvalidOperationException("POS_TEST_PG is not set.");
            var b = new NpgsqlConnectionStringBuilder(cs) { Pooling = false };
            if (database != null) b.Database = database;
            return b.ConnectionString;
        }

        /// <summary>A PostgreSQL DbConfig from POS_TEST_PG for the given database.</summary>
        public static DbConfig PgConfig(string database)
        {
            var b = new NpgsqlConnectionStringBuilder(PgConnectionString());
            return new DbConfig { Engine = "PostgreSql", Server = b.Host ?? "127.0.0.1", Port = b.Port, UserId = b.Username ?? "postgres", Password = b.Password ?? "", Database = database, ConnectTimeout = 3 };
        }

        /// <summary>Runs SQL on PostgreSQL (this store's database by default) and returns the first value.</summary>
        public object? PgScalar(string sql, string? database = null)
        {
            using var conn = new NpgsqlConnection(PgConnectionString(database ?? PgDatabase ?? "postgres"));
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        /// <summary>Runs SQL on this store's local SQLite file and returns the first value.</summary>
        public object? SqliteScalar(string sql)
        {
            using var conn = new SqliteConnection("Data Source=" + SqlitePath + ";Pooling=False");
            conn.Open();
            using var cmd = new SqliteCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            if (PgDatabase != null)
                try { PgScalar($"DROP DATABASE IF EXISTS \"{PgDatabase}\" WITH (FORCE)", "postgres"); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
