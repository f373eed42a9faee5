/*
 * Keeps POS documents in a local SQLite file and, when PostgreSQL or SQL Server is configured and
 * reachable, in that primary database as well. Every start and every Reinitialize goes through
 * InitializeDatabase, which always prepares SQLite first, then tries to create and activate the
 * configured engine, seeds data, and optionally copies offline SQLite rows upward and starts an
 * AWS sync. A 20-second timer keeps retrying the primary engine while it is down and starts an AWS
 * sync on every tick. A lock-guarded voucher cache tracks the invoice count and the next invoice
 * number as sales vouchers are stored, and Reinitialize clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Replaced by Reinitialize, which either saves a new config or reloads the stored one;
        /// every engine choice and connection string in this class is read from it.
        /// </summary>
        private DbConfig _config;
        /// <summary>
        /// Built once in the constructor and never changed, so the local file stays the same across
        /// Reinitialize calls.
        /// </summary>
        private readonly string _sqliteConnectionString;

        /// <summary>
        /// At most one of these two flags is true after InitializeDatabase; both false means only
        /// SQLite is in use.
        /// </summary>
        private bool _isPostgresActive = false;
        private bool _isSqlServerActive = false;
        /// <summary>
        /// Created after the first InitializeDatabase call, so a tick cannot run while the
        /// constructor is still initializing.
        /// </summary>
        private readonly System.Timers.Timer _reconnectTimer;
        /// <summary>
        /// Starts at 0 and becomes the highest updated_at stamp seen by the last
        /// SyncOfflineSqliteToPrimary pass.
        /// </summary>
        private long _lastSyncTimestamp = 0;
        
        // Reentry guard for the AWS sync.
        private int _isAwsSyncRunning = 0;
        private long _lastAwsPushTimestamp = 0;
        private long _lastAwsPullTimestamp = 0;
        /// <summary>
        /// Initial values that LastAwsSyncTime and LastAwsSyncStatus report before any sync changes
        /// them.
        /// </summary>
        private DateTime? _lastAwsSyncTime = null;
        private string _lastAwsSyncStatus = "Idle";

        // Running voucher stats: count comes from a HashSet of distinct invoice ids
        // (repeated upserts dedupe) and max seq is tracked on every put. Reset on reinitialize.
        private readonly object _statsCacheLock = new();
        /// <summary>
        /// Ordinal comparison, so ids that differ only in letter case count as separate invoices.
        /// </summary>
        private readonly HashSet<string> _seenInvoiceIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Null means the count has not been loaded; UpdateVoucherStatsOnPut only adds to a loaded
        /// value, so a cleared cache stays null and GetCachedInvoiceCount reports 0.
        /// </summary>
        private int? _cachedInvoiceCount;
        /// <summary>
        /// Holds the most recent prediction, set either by SetCachedNextInvoiceNumber or by a
        /// stored voucher whose sequence is at least _cachedMaxSalSeq.
        /// </summary>
        private string? _cachedNextInvoiceNo;
        /// <summary>
        /// Highest sequence number seen so far; 0 after a reset, so the first valid voucher always
        /// sets it.
        /// </summary>
        private int _cachedMaxSalSeq;
        /// <summary>
        /// Used as the prefix base when a voucher number is only digits; when it is null the
        /// fallback "MAIN" is used.
        /// </summary>
        private string? _cachedBranchCode;

        /// <summary>
        /// Returns a new client on each call, with gzip/deflate responses decoded automatically and
        /// a 90-second timeout for each request.
        /// </summary>
        private static HttpClient CreateAwsHttpClient() => new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromSeconds(90)
        };
        private static readonly HttpClient _awsHttpClient = CreateAwsHttpClient();

        /// <summary>
        /// Clears every cached value and the set of seen ids under the same lock the updaters use,
        /// so no update can mix old and new state.
        /// </summary>
        public void ResetVoucherStatsCache()
        {
            lock (_statsCacheLock)
            {
                _cachedInvoiceCount = null;
                _cachedNextInvoiceNo = null;
                _cachedMaxSalSeq = 0;
                _cachedBranchCode = null;
                _seenInvoiceIds.Clear();
            }
        }

        /// <summary>
        /// Returns 0 both when no invoices exist and when the count has not been loaded yet, so
        /// callers cannot tell the two apart.
        /// </summary>
        public int GetCachedInvoiceCount()
        {
            lock (_statsCacheLock) { return _cachedInvoiceCount ?? 0; }
        }

        /// <summary>
        /// Blank input is ignored and the stored value is trimmed. The trailing digits also raise
        /// the tracked maximum to one below that number, so later puts build on it.
        /// </summary>
        public void SetCachedNextInvoiceNumber(string nextInv)
        {
            if (string.IsNullOrWhiteSpace(nextInv)) return;
            lock (_statsCacheLock)
            {
                _cachedNextInvoiceNo = nextInv.Trim();
                var match = Regex.Match(_cachedNextInvoiceNo!, @"(\d+)$");
                // Example: "B1/SAL/0042" gives seq 42, so _cachedMaxSalSeq becomes 41 if it was
                // lower. A number ending in 1 or 0 does not change the maximum, and the maximum
                // never moves down.
                if (match.Success && int.TryParse(match.Groups[1].Value, out int seq) && seq > 1 && seq - 1 > _cachedMaxSalSeq)
                {
                    _cachedMaxSalSeq = seq - 1;
                }
            }
        }

        /// <summary>
        /// Keeps the voucher-stats cache in sync with every sales voucher upsert.
        /// Invoice ids are HashSet-deduplicated, so a repeated upsert of the same invoice
        /// does not double-count; updates of already-seen invoices don't move the count.
        /// </summary>
        private void UpdateVoucherStatsOnPut(string id, string? dataJson)
        {
            // Only sales vouchers of type SAL or POS affect the stats; anything else returns
            // before any JSON parsing.
            if (string.IsNullOrEmpty(dataJson)) return;
            // A cheap substring check that skips parsing for most documents. It matches only the
            // compact and the single-space spellings of the type field, so JSON written with other
            // spacing is skipped.
            if (!dataJson.Contains("\"type\":\"SAL\"", StringComparison.Ordinal) &&
                !dataJson.Contains("\"type\": \"SAL\"", StringComparison.Ordinal) &&
                !dataJson.Contains("\"type\":\"POS\"", StringComparison.Ordinal) &&
                !dataJson.Contains("\"type\": \"POS\"", StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(dataJson);
                var root = doc.RootElement;

                // The substring test could match a nested "type" field, so the parsed root
                // property is checked again before anything changes.
                string type = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() ?? "" : "";
                if (type != "SAL" && type != "POS") return;

                string no = root.TryGetProperty("no", out var noProp) ? noProp.GetString() ?? "" : "";
                // Splits the number into a lazy prefix and its trailing digits. Example:
                // "B1/SAL/0099" gives prefix "B1/SAL/" and digits "0099"; a number with no
                // trailing digits fails the match and leaves the sequence unchanged.
                var match = Regex.Match(no, @"^(.*?)(\d+)$");

                lock (_statsCacheLock)
                {
                    // The count grows only when the id is non-empty, was not seen before and a
                    // count is already loaded, so re-saving an edited invoice leaves it unchanged.
                    if (!string.IsNullOrEmpty(id) && _seenInvoiceIds.Add(id) && _cachedInvoiceCount.HasValue)
                    {
                        _cachedInvoiceCount += 1;
                    }
                    // Sequences outside 1 to 49,999,999 are ignored. The >= test lets a re-save of
                    // the current highest invoice recompute the same next number.
                    if (match.Success && int.TryParse(match.Groups[2].Value, out int seq) &&
                        seq > 0 && seq < 50_000_000 && seq >= _cachedMaxSalSeq)
                    {
                        _cachedMaxSalSeq = seq;
                        // A number made only of digits, such as "57", gets the prefix branch code
                        // (or "MAIN") followed by "/SAL/", giving "MAIN/SAL/58".
                        string prefix = string.IsNullOrEmpty(match.Groups[1].Value)
                            ? (_cachedBranchCode ?? "MAIN") + "/SAL/"
                            : match.Groups[1].Value;
                        // Zero padding is kept only when the digits start with 0. "0099" gives
                        // width 4 and next "0100", "0999" gives "1000", and "99" gives "100" with
                        // no padding.
                        int padWidth = match.Groups[2].Value.StartsWith("0") ? match.Groups[2].Value.Length : 0;
                        string nextSeqStr = padWidth > 0
                            ? (seq + 1).ToString().PadLeft(padWidth, '0')
                            : (seq + 1).ToString();
                        _cachedNextInvoiceNo = prefix + nextSeqStr;
                    }
                }
            }
            catch
            {
                // Malformed payload: the cache stays stale until the next reload.
            }
        }
        private readonly object _sqliteTokenLock = new object();
        // Held by Reinitialize and by each reconnect tick, so a tick never sets an engine flag
        // for a config that Reinitialize has replaced meanwhile.
        private readonly object _engineLock = new object();

        /// <summary>
        /// The order matters: config first, because the SQLite path is fixed here and
        /// InitializeDatabase reads both; the reconnect timer is started last.
        /// </summary>
        public DatabaseService()
        {
            _config = DbConfig.Load();

            // Initialize local SQLite connection string
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dbFolder = Path.Combine(appData, "FenroDexRestaurant");
            // CreateDirectory does nothing when the folder exists, so repeated starts are
            // harmless.
            Directory.CreateDirectory(dbFolder);
            string dbPath = Path.Combine(dbFolder, "pos_data.db");
            // The SQLite file is created on first open in the folder made above.
            _sqliteConnectionString = $"Data Source={dbPath}";

            InitializeDatabase();

            // Background DB reconnection monitor (checks every 20s)
            _reconnectTimer = new System.Timers.Timer(20000);
            _reconnectTimer.AutoReset = true;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so
            // CheckAndReconnectBackground runs off the UI thread; _engineLock makes a slow tick
            // and Reinitialize wait for each other.
            _reconnectTimer.Elapsed += (s, e) => { lock (_engineLock) CheckAndReconnectBackground(); };
            _reconnectTimer.Start();
        }

        public DbConfig Config => _config;
        public bool IsPostgresActive => _isPostgresActive;
        public bool IsSqlServerActive => _isSqlServerActive;
        /// <summary>
        /// True when either remote engine is active; false means every read and write goes to
        /// SQLite.
        /// </summary>
        public bool IsPrimaryDbActive => _isPostgresActive || _isSqlServerActive;
        public string LastAwsSyncStatus => _lastAwsSyncStatus;
        public DateTime? LastAwsSyncTime => _lastAwsSyncTime;

        /// <summary>
        /// Builds a display label from the live flags, not the configured engine, so a configured
        /// server that failed to connect shows as the SQLite fallback. The AWS suffix appears only
        /// when sync is enabled and a URL is set.
        /// </summary>
        public string ActiveEngine
        {
            get
            {
                string cloudSuffix = (_config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl)) 
                    ? $" + AWS Cloud Sync ({_config.AwsLambdaUrl})" 
                    : "";

                if (_isPostgresActive)
                    return $"PostgreSQL ({_config.Server}:{_config.Port} / {_config.Database}){cloudSuffix}";

                if (_isSqlServerActive)
                    return $"MS SQL Server ({_config.Server} / {_config.Database}){cloudSuffix}";

                return $"SQLite (Local Fallback WAL){cloudSuffix}";
            }
        }

        /// <summary>
        /// The cache is cleared first so the voucher stats are reloaded for the new store. A given
        /// config is saved before use; with no argument the stored config is reloaded, and
        /// InitializeDatabase then runs the full setup again; ensureSchema false only reconnects,
        /// without creating the server database or its tables.
        /// </summary>
        public void Reinitialize(DbConfig? newConfig = null, bool triggerAutoSync = true, bool ensureSchema = true)
        {
            lock (_engineLock)
            {
                ResetVoucherStatsCache();
                if (newConfig != null)
                {
                    _config = newConfig;
                    _config.Save();
                }
                else
                {
                    _config = DbConfig.Load();
                }

                InitializeDatabase(triggerAutoSync, ensureSchema);
            }
        }

        /// <summary>
        /// Static and stateless: it opens one connection to the server's maintenance database
        /// (master for SQL Server), reads a version string and returns false with the exception
        /// message on any failure, without touching this instance's flags.
        /// </summary>
        public static bool TestConnection(DbConfig config, out string error, out string serverVersion)
        {
            error = string.Empty;
            serverVersion = string.Empty;
            try
            {
                if (config.Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
                {
                    using var conn = new SqlConnection(config.BuildSqlServerConnectionString("master"));
                    conn.Open();
                    using var cmd = new SqlCommand("SELECT @@SERVERNAME + ' - ' + @@VERSION;", conn);
                    object? ver = cmd.ExecuteScalar();
                    string full = ver?.ToString() ?? "";
                    // Only the first line of a multi-line version string is kept; if the newline
                    // is the first character or there is none, the whole trimmed string is used.
                    int idx = full.IndexOf('\n');
                    serverVersion = idx > 0 ? full.Substring(0, idx).Trim() : full.Trim();
                    return true;
                }
                else
                {
                    using var conn = new NpgsqlConnection(config.BuildPostgresMasterConnectionString());
                    conn.Open();
                    using var cmd = new NpgsqlCommand("SELECT version();", conn);
                    object? ver = cmd.ExecuteScalar();
                    string full = ver?.ToString() ?? "";
                    int idx = full.IndexOf('\n');
                    serverVersion = idx > 0 ? full.Substring(0, idx).Trim() : full.Trim();
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends SqlServer (any letter case) to the SQL Server path and every other engine name to
        /// PostgreSQL, turning exceptions into false plus a message.
        /// </summary>
        public static bool EnsureDatabaseAndTablesCreated(DbConfig config, out string error)
        {
            error = string.Empty;
            try
            {
                if (config.Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
                {
                    return EnsureSqlServerDatabaseAndTablesCreated(config, out error);
                }
                else
                {
                    return EnsurePostgresDatabaseAndTablesCreated(config, out error);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Creates the database only for a non-remote server, then creates the docs and sales
        /// tables with IF NOT EXISTS, so repeated calls are harmless.
        /// </summary>
        private static bool EnsurePostgresDatabaseAndTablesCreated(DbConfig config, out string error)
        {
            error = string.Empty;
            try
            {
                // An empty or blank Database setting falls back to a fixed default name; the same
                // fallback appears in the SQL Server path.
                string dbName = string.IsNullOrWhiteSpace(config.Database) ? "FenroDexKsaPos" : config.Database.Trim();

                // For a remote server the database must already exist; the connection below then
                // fails and the method returns false.
                if (!config.IsRemoteServer)
                {
                    try
                    {
                        using (var masterConn = new NpgsqlConnection(config.BuildPostgresMasterConnectionString()))
                        {
                            masterConn.Open();
                            using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @db;", masterConn))
                            {
                                cmd.Parameters.AddWithValue("@db", dbName);
                                // ExecuteScalar returns null when pg_database has no matching row,
                                // and only then is the database created.
                                if (cmd.ExecuteScalar() == null)
                                {
                                    // Doubling quotes keeps the name valid as a quoted identifier,
                                    // since CREATE DATABASE cannot take a parameter.
                                    string safeDb = dbName.Replace("\"", "\"\"");
                                    using (var createCmd = new NpgsqlCommand($"CREATE DATABASE \"{safeDb}\" WITH ENCODING 'UTF8';", masterConn))
                                    {
                                        createCmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore if no permission to create database (user database may already exist or shared)
                    }
                }

                // This connection goes to the target database itself, so the tables are created
                // there and not in the maintenance database.
                using (var conn = new NpgsqlConnection(config.BuildPostgresConnectionString()))
                {
                    conn.Open();
                    // docs is keyed on (collection, id). The updated_at index supports the
                    // newest-wins upserts and time-ordered scans.
                    using (var cmd = new NpgsqlCommand(@"
                        CREATE TABLE IF NOT EXISTS docs (
                            collection VARCHAR(100) NOT NULL,
                            id VARCHAR(100) NOT NULL,
                            data TEXT NOT NULL,
                            updated_at BIGINT NOT NULL,
                            CONSTRAINT pk_docs PRIMARY KEY (collection, id)
                        );

                        CREATE INDEX IF NOT EXISTS idx_docs_col ON docs (collection);
                        CREATE INDEX IF NOT EXISTS idx_docs_updated ON docs (collection, updated_at);

                        CREATE TABLE IF NOT EXISTS sales_orders (
                            order_id BIGSERIAL PRIMARY KEY,
                            order_number INT NOT NULL,
                            order_type VARCHAR(30) NOT NULL,
                            table_id VARCHAR(50),
                            taxable_amount NUMERIC(12, 2) NOT NULL,
                            vat_amount NUMERIC(12, 2) NOT NULL,
                            grand_total NUMERIC(12, 2) NOT NULL,
                            payment_method VARCHAR(30) NOT NULL,
                            zatca_hash TEXT,
                            created_at TIMESTAMP WITH TIME ZONE DEFAULT CURRENT_TIMESTAMP
                        );

                        CREATE TABLE IF NOT EXISTS sales_order_items (
                            line_id BIGSERIAL PRIMARY KEY,
                            order_id BIGINT REFERENCES sales_orders(order_id) ON DELETE CASCADE,
                            item_id VARCHAR(50),
                            item_name_ar VARCHAR(255),
                            item_name_en VARCHAR(255),
                            quantity NUMERIC(10, 2) NOT NULL,
                            unit_price NUMERIC(12, 2) NOT NULL,
                            line_vat NUMERIC(12, 2) NOT NULL,
                            line_total NUMERIC(12, 2) NOT NULL
                        );
                    ", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unlike the PostgreSQL path, this always checks master and creates a missing database,
        /// whether the server is local or remote.
        /// </summary>
        private static bool EnsureSqlServerDatabaseAndTablesCreated(DbConfig config, out string error)
        {
            error = string.Empty;
            try
            {
                string server = config.GetEffectiveServer();
                using (var masterConn = new SqlConnection(config.BuildSqlServerConnectionString("master")))
                {
                    masterConn.Open();
                    string dbName = string.IsNullOrWhiteSpace(config.Database) ? "FenroDexKsaPos" : config.Database.Trim();
                    using (var cmd = new SqlCommand("SELECT database_id FROM sys.databases WHERE name = @db", masterConn))
                    {
                        cmd.Parameters.AddWithValue("@db", dbName);
                        if (cmd.ExecuteScalar() == null)
                        {
                            // Doubling closing brackets keeps the name valid inside [ ] quoting.
                            string safeDb = dbName.Replace("]", "]]");
                            using (var createCmd = new SqlCommand($"CREATE DATABASE [{safeDb}];", masterConn))
                            {
                                createCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                using (var conn = new SqlConnection(config.BuildSqlServerConnectionString()))
                {
                    conn.Open();
                    // Each object is guarded by its own existence check, so a partly created
                    // schema is completed on the next call. Unlike the PostgreSQL schema, no
                    // item-lines table is created here.
                    using (var cmd = new SqlCommand(@"
                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'docs')
                        BEGIN
                            CREATE TABLE docs (
                                collection NVARCHAR(100) NOT NULL,
                                id NVARCHAR(100) NOT NULL,
                                data NVARCHAR(MAX) NOT NULL,
                                updated_at BIGINT NOT NULL,
                                CONSTRAINT PK_docs PRIMARY KEY CLUSTERED (collection, id)
                            );
                        END;

                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'idx_docs_col' AND object_id = OBJECT_ID('docs'))
                        BEGIN
                            CREATE NONCLUSTERED INDEX idx_docs_col ON docs (collection);
                        END;

                        IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'idx_docs_updated' AND object_id = OBJECT_ID('docs'))
                        BEGIN
                            CREATE NONCLUSTERED INDEX idx_docs_updated ON docs (collection, updated_at);
                        END;

                        IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'sales_orders')
                        BEGIN
                            CREATE TABLE sales_orders (
                                order_id BIGINT IDENTITY(1,1) PRIMARY KEY,
                                order_number INT NOT NULL,
                                order_type NVARCHAR(30) NOT NULL,
                                table_id NVARCHAR(50) NULL,
                                taxable_amount DECIMAL(18, 2) NOT NULL,
                                vat_amount DECIMAL(18, 2) NOT NULL,
                                grand_total DECIMAL(18, 2) NOT NULL,
                                payment_method NVARCHAR(30) NOT NULL,
                                zatca_hash NVARCHAR(MAX) NULL,
                                created_at DATETIMEOFFSET DEFAULT SYSDATETIMEOFFSET()
                            );
                        END;
                    ", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Decides which engine is live and sets the two flags so that at most one is true. Every
        /// branch seeds data, and the AWS trigger runs even when the primary database is down.
        /// </summary>
        private void InitializeDatabase(bool triggerAutoSync = true, bool ensureSchema = true)
        {
            // Every start begins with both flags cleared, so a failed switch of engine never
            // leaves the previous engine active.
            _isPostgresActive = false;
            _isSqlServerActive = false;
            // SQLite is prepared on every path, so the fallback store is ready before any remote
            // attempt and stays usable if that attempt fails.
            InitSqliteFallback();

            // An explicit SQLite engine clears both flags, skips any remote attempt and skips the
            // offline upload.
            if (_config.Engine.Equals("Sqlite", StringComparison.OrdinalIgnoreCase))
            {
                _isPostgresActive = false;
                _isSqlServerActive = false;
                SeedInitialData();
                EnsureApprovedSectionTemplatesSeeded(1000);
                if (triggerAutoSync)
                    TriggerAwsSyncIfEnabled();
                return;
            }

            if (_config.Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (ensureSchema ? EnsureSqlServerDatabaseAndTablesCreated(_config, out string error) : TestConnection(_config, out error, out _))
                    {
                        _isSqlServerActive = true;
                        _isPostgresActive = false;
                        SeedInitialData();
                        EnsureApprovedSectionTemplatesSeeded(1000);

                        if (triggerAutoSync)
                        {
                            // The SQLite-to-primary copy runs before the AWS trigger. Both return
                            // at once and do their work on background tasks.
                            SyncOfflineSqliteToPrimary();
                            TriggerAwsSyncIfEnabled(); // Trigger Lambda sync on startup
                        }
                        return;
                    }
                }
                catch (Exception) { }
                // Reached when table creation returns false or throws; seeding and the AWS trigger
                // then run on the fallback path below.
                _isSqlServerActive = false;
            }
            else
            {
                try
                {
                    if (ensureSchema ? EnsurePostgresDatabaseAndTablesCreated(_config, out string error) : TestConnection(_config, out error, out _))
                    {
                        _isPostgresActive = true;
                        _isSqlServerActive = false;
                        SeedInitialData();
                        EnsureApprovedSectionTemplatesSeeded(1000);
                        // Only the PostgreSQL path copies primary settings down to SQLite after a
                        // successful start.
                        MirrorPrimarySettingsToSqliteFallback();

                        if (triggerAutoSync)
                        {
                            SyncOfflineSqliteToPrimary();
                            TriggerAwsSyncIfEnabled(); // Trigger Lambda sync on startup
                        }
                        return;
                    }
                }
                catch (Exception) { }
                _isPostgresActive = false;
            }

            // Fallback with a configured but unreachable server: seeding targets whichever store
            // the flags now select, and the reconnect timer keeps trying.
            SeedInitialData();
            EnsureApprovedSectionTemplatesSeeded(1000);
            if (triggerAutoSync)
                TriggerAwsSyncIfEnabled(); // Trigger Lambda sync on startup even if primary DB is unavailable
        }

        /// <summary>
        /// Needs both the enabled flag and a non-blank URL; the sync then runs as a fire-and-forget
        /// task, so its exceptions never reach this caller.
        /// </summary>
        private void TriggerAwsSyncIfEnabled()
        {
            if (_config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl))
            {
                _ = Task.Run(() => SyncWithAwsLambdaAsync(false, false, false, null));
            }
        }

        /// <summary>
        /// Any failure here is swallowed, so the constructor and Reinitialize continue even when
        /// the local file cannot be opened.
        /// </summary>
        private void InitSqliteFallback()
        {
            try
            {
                using (var conn = new SqliteConnection(_sqliteConnectionString))
                {
                    conn.Open();
                    // WAL journaling lets readers work while a write is in progress, and
                    // synchronous FULL syncs to disk on each commit so a power cut does not lose
                    // committed sales.
                    using (var pragmaCmd = new SqliteCommand("PRAGMA journal_mode = WAL; PRAGMA synchronous = FULL;", conn))
                    {
                        pragmaCmd.ExecuteNonQuery();
                    }

                    // docs matches the remote docs layout and key, so rows can be copied across
                    // unchanged. All statements use IF NOT EXISTS and can run on every start.
                    using (var cmd = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS docs (
                        collection TEXT NOT NULL,
                        id TEXT NOT NULL,
                        data TEXT NOT NULL,
                        updated_at INTEGER NOT NULL,
                        PRIMARY KEY (collection, id)
                    );
                    CREATE INDEX IF NOT EXISTS idx_docs_col ON docs (collection);
                    CREATE INDEX IF NOT EXISTS idx_docs_updated ON docs (collection, updated_at);

                    CREATE TABLE IF NOT EXISTS Orders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderNumber INTEGER NOT NULL,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        OrderType TEXT NOT NULL,
                        TableId TEXT,
                        TaxableAmount REAL NOT NULL,
                        VatAmount REAL NOT NULL,
                        GrandTotal REAL NOT NULL,
                        PaymentMethod TEXT NOT NULL,
                        ZatcaHash TEXT,
                        Status TEXT DEFAULT 'Completed'
                    );
                ", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on every timer tick. The AWS sync starts on each tick regardless of database state;
        /// the reconnect part runs only while no primary engine is active and the engine is not
        /// SQLite.
        /// </summary>
        private void CheckAndReconnectBackground()
        {
            // Always trigger Lambda background sync in high-speed JSON mode if active
            if (_config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl))
            {
                _ = Task.Run(() => SyncWithAwsLambdaAsync(false, false, false, null));
            }

            // Once an engine is active this tick does nothing more, so a primary database that
            // drops later is not retried here.
            if (_isPostgresActive || _isSqlServerActive) return;

            if (_config.Engine.Equals("Sqlite", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                if (_config.Engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
                {
                    // The error text is discarded; a failed attempt just waits for the next tick.
                    if (EnsureSqlServerDatabaseAndTablesCreated(_config, out _))
                    {
                        _isSqlServerActive = true;
                        // The flag is set before the copy because SyncOfflineSqliteToPrimary
                        // returns early unless an engine is active.
                        SyncOfflineSqliteToPrimary();
                    }
                }
                else
                {
                    if (EnsurePostgresDatabaseAndTablesCreated(_config, out _))
                    {
                        _isPostgresActive = true;
                        SyncOfflineSqliteToPrimary();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies SQLite docs rows to the active primary database on a background task. It returns
        /// at once when no engine is active or when AWS sync is configured, since the AWS path
        /// takes over replication then.
        /// </summary>
        private void SyncOfflineSqliteToPrimary()
        {
            if (!_isPostgresActive && !_isSqlServerActive) return;

            // High-speed Lambda-only mode active: No direct SQL replication or self-healing pushes
            if (_config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl))
            {
                return;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    using (var sqliteConn = new SqliteConnection(_sqliteConnectionString))
                    {
                        sqliteConn.Open();
                        // Rows stamped 1000 or lower and the _sync_meta collection are never sent.
                        // Ascending order means the running maximum tracks the latest row handled
                        // so far.
                        string selectSql = "SELECT collection, id, data, updated_at FROM docs WHERE updated_at > 1000 AND collection <> '_sync_meta' ORDER BY updated_at ASC";
                        using (var cmd = new SqliteCommand(selectSql, sqliteConn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            long maxStamp = _lastSyncTimestamp;
                            while (reader.Read())
                            {
                                string col = reader.GetString(0);
                                string docId = reader.GetString(1);
                                string data = reader.GetString(2);
                                long stamp = reader.GetInt64(3);

                                // Remote server: never upsync selective global tables
                                // (items, settings, users) to the primary database.
                                if (_config.IsRemoteServer)
                                {
                                    if (col.Equals("items",        StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("itemGroups",   StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("categories",   StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("groups",       StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("settings",     StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("branches",     StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("users",        StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("staff",        StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("tables",       StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("printTemplates", StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("ledgers",      StringComparison.OrdinalIgnoreCase) ||
                                        col.Equals("accounts",     StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                }

                                // Never upstream stale seeded demo data from the local SQLite cache
                                // back to the configured primary DB.
                                if (data.Contains("Al-Bustan Restaurant", StringComparison.OrdinalIgnoreCase) ||
                                    data.Contains("مطعم البستان", StringComparison.OrdinalIgnoreCase) ||
                                    data.Contains("King Fahd Road", StringComparison.OrdinalIgnoreCase) ||
                                    data.Contains("310123456700003", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // The `settings/app` record is never replicated to the primary DB;
                                // its current version is written back into the local SQLite cache instead.
                                if (col.Equals("settings", StringComparison.OrdinalIgnoreCase) && docId.Equals("app", StringComparison.OrdinalIgnoreCase))
                                {
                                    var sqliteSettings = GetDoc("settings", "app");
                                    if (sqliteSettings.HasValue && sqliteSettings.Value.TryGetProperty("exists", out var existsEl) && existsEl.GetBoolean())
                                    {
                                        try
                                        {
                                            var dataEl = sqliteSettings.Value.GetProperty("data");
                                            string sqliteDataJson = dataEl.GetRawText();
                                            long updatedAt = sqliteSettings.Value.GetProperty("updatedAt").GetInt64();

                                            using (var healCmd = new SqliteCommand(
                                                "INSERT INTO docs (collection, id, data, updated_at) VALUES ('settings', 'app', @data, @stamp) " +
                                                "ON CONFLICT(collection, id) DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at;", sqliteConn))
                                            {
                                                healCmd.Parameters.AddWithValue("@data", sqliteDataJson);
                                                healCmd.Parameters.AddWithValue("@stamp", updatedAt);
                                                healCmd.ExecuteNonQuery();
                                            }
                                            continue;
                                        }
                                        catch { continue; }
                                    }
                                }

                                // Upsert into the active primary database
                                if (_isPostgresActive)
                                {
                                    try
                                    {
                                        using (var pgConn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                                        {
                                            pgConn.Open();
                                            string upsertSql = @"
                                    INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp)
                                    ON CONFLICT (collection, id) DO UPDATE SET data = EXCLUDED.data, updated_at = EXCLUDED.updated_at
                                    WHERE docs.updated_at <= EXCLUDED.updated_at;
                                ";
                                            using (var pgCmd = new NpgsqlCommand(upsertSql, pgConn))
                                            {
                                                pgCmd.Parameters.AddWithValue("@col", col);
                                                pgCmd.Parameters.AddWithValue("@id", docId);
                                                pgCmd.Parameters.AddWithValue("@data", data);
                                                pgCmd.Parameters.AddWithValue("@stamp", stamp);
                                                pgCmd.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                    catch { break; }
                                }
                                else if (_isSqlServerActive)
                                {
                                    try
                                    {
                                        using (var sqlConn = new SqlConnection(_config.BuildSqlServerConnectionString()))
                                        {
                                            sqlConn.Open();
                                            // SQL Server gets the same newest-wins rule with IF
                                            // EXISTS: an existing row is updated only when its
                                            // stamp is not newer, and a missing row is inserted.
                                            string upsertSql = @"
                                    IF EXISTS (SELECT 1 FROM docs WHERE collection = @col AND id = @id)
                                    BEGIN
                                        UPDATE docs SET data = @data, updated_at = @stamp WHERE collection = @col AND id = @id AND updated_at <= @stamp;
                                    END
                                    ELSE
                                    BEGIN
                                        INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp);
                                    END
                                ";
                                            using (var sqlCmd = new SqlCommand(upsertSql, sqlConn))
                                            {
                                                sqlCmd.Parameters.AddWithValue("@col", col);
                                                sqlCmd.Parameters.AddWithValue("@id", docId);
                                                sqlCmd.Parameters.AddWithValue("@data", data);
                                                sqlCmd.Parameters.AddWithValue("@stamp", stamp);
                                                sqlCmd.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                    catch { break; }
                                }

                                // Skipped rows never reach this point, so the maximum counts only
                                // rows that went through an upsert attempt.
                                if (stamp > maxStamp)
                                {
                                    maxStamp = stamp;
                                }
                            }
                            // Written after the loop ends, including when a failed upsert ended it
                            // early.
                            _lastSyncTimestamp = maxStamp;
                        }
                    }
                }
                catch (Exception) { }
            });
        }
    }
}
