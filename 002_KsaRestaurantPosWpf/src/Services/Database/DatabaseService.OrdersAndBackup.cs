/*
 * Works out the next sales invoice number, records finished orders, and backs up or restores the
 * document store on whichever engine is active: PostgreSQL, SQL Server, or local SQLite. Each
 * method opens its own short-lived connection and checks `_isPostgresActive` before
 * `_isSqlServerActive`. When a remote attempt fails it usually drops to the next path instead of
 * throwing. The invoice number is cached under `_statsCacheLock`, and the restore methods back up,
 * wipe and then reload documents through the same local upsert path.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns "{branch}/SAL/{n+1}", where n is the largest trailing number on any stored SAL
        /// or POS voucher of any branch, because the prefix before the digits is ignored. For
        /// example, a highest stored "no" of "X/SAL/42" yields "{br}/SAL/43".
        /// </summary>
        public string GetNextInvoiceNumber(string? branchCode = null)
        {
            lock (_statsCacheLock)
            {
                // The cached number is reused only when no branch is given, so an explicit branch
                // always recomputes.
                if (branchCode == null && !string.IsNullOrWhiteSpace(_cachedNextInvoiceNo))
                    return _cachedNextInvoiceNo!;
            }
            var br = branchCode ?? GetActiveBranchCode();
            try
            {
                int maxSeq = 0;

                // Push the MAX aggregation down to the database. A regex over the
                // JSON text pulls the trailing digits of the quoted voucher number,
                // which avoids streaming up to 2000 rows over the wire on every cart load.
                if (_isPostgresActive)
                {
                    // A failure here is swallowed, which leaves maxSeq at 0 so the client-side
                    // scan below runs.
                    try
                    {
                        using var pg = new NpgsqlConnection(_config.BuildPostgresConnectionString());
                        pg.Open();
                        // The pattern captures the digits just before the closing quote of the
                        // "no" value. The `~ '^[0-9]{1,8}$'` filter keeps only captures of at most
                        // eight digits, so the `::int` cast cannot overflow. The LIKE clauses
                        // accept "type" written with or without a space after the colon.
                        using var cmd = new NpgsqlCommand(@"
                            SELECT COALESCE(MAX((substring(data from '""no""\s*:\s*""[^""]*?([0-9]+)""'))::int), 0)
                            FROM docs
                            WHERE collection = 'vouchers'
                              AND (data LIKE '%""type"":""SAL""%' OR data LIKE '%""type"": ""SAL""%' OR data LIKE '%""type"":""POS""%' OR data LIKE '%""type"": ""POS""%')
                              AND (substring(data from '""no""\s*:\s*""[^""]*?([0-9]+)""')) ~ '^[0-9]{1,8}$';", pg);
                        maxSeq = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    }
                    catch { }
                }

                // Fallback path for SQLite / SQL Server, or if regex aggregation
                // returned nothing: stream recent rows and parse them client-side.
                if (maxSeq == 0)
                {
                    // Only the 2000 most recently updated matching vouchers are scanned, so an
                    // older, higher number outside that window is not seen.
                    var jsonRows = new List<string>();
                    if (_isPostgresActive)
                    {
                        using var pg = new NpgsqlConnection(_config.BuildPostgresConnectionString());
                        pg.Open();
                        using var cmd = new NpgsqlCommand("SELECT data FROM docs WHERE collection = 'vouchers' AND (data LIKE '%\"type\":\"SAL\"%' OR data LIKE '%\"type\": \"SAL\"%' OR data LIKE '%\"type\":\"POS\"%' OR data LIKE '%\"type\": \"POS\"%') ORDER BY updated_at DESC LIMIT 2000", pg);
                        using var r = cmd.ExecuteReader();
                        while (r.Read()) jsonRows.Add(r.GetString(0));
                    }
                    else if (_isSqlServerActive)
                    {
                        using var ms = new SqlConnection(_config.BuildSqlServerConnectionString());
                        ms.Open();
                        using var cmd = new SqlCommand("SELECT TOP 2000 data FROM docs WHERE collection = 'vouchers' AND (data LIKE '%\"type\":\"SAL\"%' OR data LIKE '%\"type\": \"SAL\"%' OR data LIKE '%\"type\":\"POS\"%' OR data LIKE '%\"type\": \"POS\"%') ORDER BY updated_at DESC", ms);
                        using var r = cmd.ExecuteReader();
                        while (r.Read()) jsonRows.Add(r.GetString(0));
                    }
                    else
                    {
                        using var sq = new SqliteConnection(_sqliteConnectionString);
                        sq.Open();
                        using var cmd = new SqliteCommand("SELECT data FROM docs WHERE collection = 'vouchers' AND (data LIKE '%\"type\":\"SAL\"%' OR data LIKE '%\"type\": \"SAL\"%' OR data LIKE '%\"type\":\"POS\"%' OR data LIKE '%\"type\": \"POS\"%') ORDER BY updated_at DESC LIMIT 2000", sq);
                        using var r = cmd.ExecuteReader();
                        while (r.Read()) jsonRows.Add(r.GetString(0));
                    }

                    // Rows that fail to parse, lack "no", or end in no digits are skipped. Values
                    // of 50,000,000 or more are ignored.
                    foreach (var json in jsonRows)
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(json);
                            if (doc.RootElement.TryGetProperty("no", out var noEl))
                            {
                                var stored = noEl.GetString() ?? "";
                                var m = Regex.Match(stored, @"(\d+)$");
                                if (m.Success && int.TryParse(m.Groups[1].Value, out var seq) && seq > maxSeq && seq < 50_000_000)
                                    maxSeq = seq;
                            }
                        }
                        catch { }
                    }
                }

                // Used when no voucher yielded a positive number, including when the store has
                // none.
                if (maxSeq == 0) maxSeq = GetInvoiceCount(); // last-resort fallback
                var result = $"{br}/SAL/{maxSeq + 1}";
                // `_cachedMaxSalSeq` only ever grows here, while `_cachedNextInvoiceNo` is
                // overwritten with this result only when no branch was passed in, so the cache
                // keeps the active branch's prefix.
                lock (_statsCacheLock)
                {
                    if (maxSeq > _cachedMaxSalSeq) _cachedMaxSalSeq = maxSeq;
                    if (branchCode == null) _cachedNextInvoiceNo = result;
                }
                return result;
            }
            catch
            {
                // Reached when a fallback query throws, since those queries have no try of their
                // own. The count-based number only fills the cache when it is empty and no branch
                // was passed in, so an existing cached value is kept.
                int nextSeq = GetInvoiceCount();
                string result = $"{br}/SAL/{nextSeq + 1}";
                lock (_statsCacheLock)
                {
                    if (branchCode == null && _cachedNextInvoiceNo == null) _cachedNextInvoiceNo = result;
                }
                return result;
            }
        }

        // ---- Vouchers / admin ----

        private List<string> ListCollections()
        {
            // Lists each distinct collection name once, sorted. A remote failure falls through to
            // the local SQLite query instead of returning an empty list.
            var names = new List<string>();
            if (_isPostgresActive) { try { using var pg = new NpgsqlConnection(_config.BuildPostgresConnectionString()); pg.Open(); using var cmd = new NpgsqlCommand("SELECT DISTINCT collection FROM docs ORDER BY collection", pg); using var r = cmd.ExecuteReader(); while (r.Read()) names.Add(r.GetString(0)); return names; } catch { } }
            else if (_isSqlServerActive) { try { using var ms = new SqlConnection(_config.BuildSqlServerConnectionString()); ms.Open(); using var cmd = new SqlCommand("SELECT DISTINCT collection FROM docs ORDER BY collection", ms); using var r = cmd.ExecuteReader(); while (r.Read()) names.Add(r.GetString(0)); return names; } catch { } }
            // Local SQLite path, used when no remote engine is active or the remote query threw.
            // Errors here propagate to the caller.
            using var sq = new SqliteConnection(_sqliteConnectionString); sq.Open(); using var sqliteCmd = new SqliteCommand("SELECT DISTINCT collection FROM docs ORDER BY collection", sq); using var sqliteReader = sqliteCmd.ExecuteReader(); while (sqliteReader.Read()) names.Add(sqliteReader.GetString(0));
            return names;
        }
        /// <summary>Deletes every document of one collection from the active server and from SQLite.</summary>
        public void ClearCollection(string collection)
        {
            ResetVoucherStatsCache();
            if (_isPostgresActive) { try { using var pg = new NpgsqlConnection(_config.BuildPostgresConnectionString()); pg.Open(); using var cmd = new NpgsqlCommand("DELETE FROM docs WHERE collection = @col", pg); cmd.Parameters.AddWithValue("@col", collection); cmd.ExecuteNonQuery(); } catch { } }
            else if (_isSqlServerActive) { try { using var ms = new SqlConnection(_config.BuildSqlServerConnectionString()); ms.Open(); using var cmd = new SqlCommand("DELETE FROM docs WHERE collection = @col", ms); cmd.Parameters.AddWithValue("@col", collection); cmd.ExecuteNonQuery(); } catch { } }
            try { using var sq = new SqliteConnection(_sqliteConnectionString); sq.Open(); using var cmd = new SqliteCommand("DELETE FROM docs WHERE collection = @col", sq); cmd.Parameters.AddWithValue("@col", collection); cmd.ExecuteNonQuery(); } catch { }
        }
        /// <summary>Clears the transaction collections (sales, sessions, voids, tokens), keeping masters and settings.</summary>
        public void ClearAllTransactions()
        {
            foreach (var col in new[] { "vouchers", "sessions", "auditVoids", "quotations", "manufacturingOrders", "token_counters" })
                ClearCollection(col);
        }
        /// <summary>Merge a JSON patch into the existing doc (top-level merge).</summary>
        private static string MergeJson(string targetJson, string patchJson)
        {
            try
            {
                // A target or patch that is valid JSON but not an object is treated as an empty
                // object, so only the patch's keys survive.
                var target = JsonNode.Parse(targetJson) as JsonObject ?? new JsonObject();
                var patch = JsonNode.Parse(patchJson) as JsonObject ?? new JsonObject();
                // Patch keys replace whole values, and nested objects are not merged: target
                // {"a":1,"b":{"x":1}} with patch {"b":{"y":2}} gives {"a":1,"b":{"y":2}}.
                // `DeepClone` is required because a `JsonNode` cannot belong to two parents.
                foreach (var kv in patch) target[kv.Key] = kv.Value?.DeepClone();
                return target.ToJsonString();
            }
            catch { return patchJson; }
        }
        /// <summary>
        /// Walks a dot-separated path such as "data.totals.vat" one property at a time. It returns
        /// false for an empty path, or as soon as a step is not an object or lacks the named
        /// property.
        /// </summary>
        private static bool TryGetNestedProperty(JsonElement element, string path, out JsonElement result)
        {
            result = element;
            if (string.IsNullOrEmpty(path)) return false;
            foreach (var part in path.Split('.'))
            {
                if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty(part, out result)) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries the active remote engine first, then writes to local SQLite whenever no positive
        /// remote id came back. It returns the new order id, or 0 if SQLite returns nothing.
        /// </summary>
        public long InsertOrder(
            int orderNumber,
            string orderType,
            string tableId,
            double taxable,
            double vat,
            double grandTotal,
            string paymentMethod,
            string zatcaHash)
        {
            // Stays 0 when a remote insert throws, which is the signal for the local write below.
            long orderId = 0;
            if (_isPostgresActive)
            {
                try
                {
                    using var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString());
                    conn.Open();
                    var query = @"
                        INSERT INTO sales_orders (order_number, order_type, table_id, taxable_amount, vat_amount, grand_total, payment_method, zatca_hash)
                        VALUES (@num, @type, @tbl, @taxable, @vat, @total, @pay, @hash)
                        RETURNING order_id;
                    ";
                    using var cmd = new NpgsqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@num", orderNumber);
                    cmd.Parameters.AddWithValue("@type", orderType);
                    // A null table becomes a database NULL, while a null hash is stored as an
                    // empty string.
                    cmd.Parameters.AddWithValue("@tbl", tableId ?? (object)DBNull.Value);
                    // The remote tables take decimals, so the doubles are converted here. The
                    // local table below receives the raw doubles.
                    cmd.Parameters.AddWithValue("@taxable", (decimal)taxable);
                    cmd.Parameters.AddWithValue("@vat", (decimal)vat);
                    cmd.Parameters.AddWithValue("@total", (decimal)grandTotal);
                    cmd.Parameters.AddWithValue("@pay", paymentMethod);
                    cmd.Parameters.AddWithValue("@hash", zatcaHash ?? "");
                    orderId = Convert.ToInt64(cmd.ExecuteScalar() ?? 0);
                }
                catch (Exception) { }
            }
            else if (_isSqlServerActive)
            {
                try
                {
                    using var conn = new SqlConnection(_config.BuildSqlServerConnectionString());
                    conn.Open();
                    var query = @"
                        INSERT INTO sales_orders (order_number, order_type, table_id, taxable_amount, vat_amount, grand_total, payment_method, zatca_hash)
                        OUTPUT INSERTED.order_id
                        VALUES (@num, @type, @tbl, @taxable, @vat, @total, @pay, @hash);
                    ";
                    using var cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@num", orderNumber);
                    cmd.Parameters.AddWithValue("@type", orderType);
                    cmd.Parameters.AddWithValue("@tbl", tableId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@taxable", (decimal)taxable);
                    cmd.Parameters.AddWithValue("@vat", (decimal)vat);
                    cmd.Parameters.AddWithValue("@total", (decimal)grandTotal);
                    cmd.Parameters.AddWithValue("@pay", paymentMethod);
                    cmd.Parameters.AddWithValue("@hash", zatcaHash ?? "");
                    orderId = Convert.ToInt64(cmd.ExecuteScalar() ?? 0);
                }
                catch (Exception) { }
            }

            // Write the sale locally when no remote insert succeeded
            if (orderId == 0)
            {
                // This local write has no catch, so a SQLite failure reaches the caller. It uses
                // the Orders table and column names, not the remote sales_orders ones.
                using var conn = new SqliteConnection(_sqliteConnectionString);
                conn.Open();
                var query = @"
                    INSERT INTO Orders (OrderNumber, OrderType, TableId, TaxableAmount, VatAmount, GrandTotal, PaymentMethod, ZatcaHash)
                    VALUES (@num, @type, @tbl, @taxable, @vat, @total, @pay, @hash);
                    SELECT last_insert_rowid();
                ";
                using var cmd = new SqliteCommand(query, conn);
                cmd.Parameters.AddWithValue("@num", orderNumber);
                cmd.Parameters.AddWithValue("@type", orderType);
                cmd.Parameters.AddWithValue("@tbl", tableId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@taxable", taxable);
                cmd.Parameters.AddWithValue("@vat", vat);
                cmd.Parameters.AddWithValue("@total", grandTotal);
                cmd.Parameters.AddWithValue("@pay", paymentMethod);
                cmd.Parameters.AddWithValue("@hash", zatcaHash ?? "");
                orderId = (long)(cmd.ExecuteScalar() ?? 0L);
            }
            return orderId;
        }

        // ---------- Backup / Restore (parity with BackupService.js / restoreFromJsonText) ----------
        public string GetBackupDirectory()
        {
            // The backups folder sits under the user's roaming application data and is created on
            // first use.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenroDexRestaurant", "backups");
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            return root;
        }
        public string ExportAllDocsJson()
        {
            // Maps each collection name to its documents as { id, data, updatedAt } rows, so the
            // restore below keeps each document's id and stamp.
            var output = new Dictionary<string, List<JsonElement>>();
            foreach (var col in ListCollections())
            {
                var json = QueryDocs(col);
                // Collections whose query returns null or a non-array are left out of the export
                // entirely.
                if (json == null || json.Value.ValueKind != JsonValueKind.Array) continue;
                var docs = new List<JsonElement>();
                foreach (var e in json.Value.EnumerateArray())
                    if (e.TryGetProperty("data", out _)) docs.Add(e.Clone());
                output[col] = docs;
            }
            // Produces the native collections-at-top shape that the JSON restore below recognises
            // first. Its metadata keys are what that restore skips when reading a root-level
            // shape.
            var payload = new
            {
                format = "fenrodex-json",
                version = 2,
                exportedAt = DateTime.UtcNow.ToString("o"),
                company = GetDoc("settings", "company") is { } c && c.TryGetProperty("data", out var cd) ? (object)cd.Clone() : new { },
                collections = output,
            };
            return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        }
        /// <summary>Writes ExportAllDocsJson to the path and returns its full path, file name and size.</summary>
        public (string file, string name, long size) CreateBackupFile(string path)
        {
            File.WriteAllText(path, ExportAllDocsJson());
            var fi = new FileInfo(path);
            return (fi.FullName, fi.Name, fi.Length);
        }
        /// <summary>Restores a backup file: a SQLite file by its header, anything else as JSON.</summary>
        public int RestoreBackupFile(string path, bool replace = true)
        {
            var head = new byte[16];
            using (var fs = File.OpenRead(path)) fs.ReadAtLeast(head, head.Length, false);
            if (System.Text.Encoding.ASCII.GetString(head) == "SQLite format 3\0") return RestoreDatabaseFromSqliteFile(path, replace);
            return RestoreDatabaseFromJson(File.ReadAllText(path), replace);
        }
        /// <summary>Restore from a backup payload, accepting any shape produced by FenroDex
        /// 1.0, FenroDex 1.1, or the BackupService.js wrapper produced for Salon.
        ///
        /// Recognized shapes:
        ///   A. { collections: { name: [ { data: {...} }, ... ] } }            ← FenroDex native
        ///   B. { data: { collections: { name: [ { data: {...} }, ... ] } } }  ← BackupService.js (Salon)
        ///   C. { name: [ { id, updatedAt?, ... } ], name2: [...], ... }       ← legacy (Salon, sometimes — doc body IS the row)
        ///   D. { name: { id: docObj, ... } }                                  ← legacy map shape
        /// </summary>
        public int RestoreDatabaseFromJson(string jsonText, bool replace = true)
        {
            // Parsing and the root check both happen before any wipe, so malformed input throws
            // with the store untouched.
            using var doc = JsonDocument.Parse(jsonText);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new Exception("Invalid backup format: root must be a JSON object.");
            var collSource = root;
            // True only when collection names sit directly on the root, which is when reserved
            // metadata keys must be skipped.
            bool collectionsAtRoot = true;
            if (root.TryGetProperty("collections", out var topLevelColls) && topLevelColls.ValueKind == JsonValueKind.Object)
            { collSource = topLevelColls; collectionsAtRoot = false; }
            else if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object &&
                     dataEl.TryGetProperty("collections", out var innerColls) && innerColls.ValueKind == JsonValueKind.Object)
            { collSource = innerColls; collectionsAtRoot = false; }
            if (replace)
            {
                // The pre-restore backup is attempted only when some collection exists, and any
                // failure is ignored. The wipe then runs regardless.
                try { if (ListCollections().Count > 0) { var backupFile = Path.Combine(GetBackupDirectory(), $"fenrodex-pre-restore-{DateTime.Now:yyyy-MM-dd_HHmmss}.json"); CreateBackupFile(backupFile); } } catch { }
                WipeAllLocalDocs();
            }
            int total = 0;
            long fallbackUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Compared case-insensitively, so "Version" is skipped just like "version".
            var RESERVED = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "format", "version", "exportedAt", "company", "meta", "schemaVersion", "checksum" };
            foreach (var coll in collSource.EnumerateObject())
            {
                if (collectionsAtRoot && RESERVED.Contains(coll.Name)) continue;
                var rows = new List<(string Id, string Json, long UpdatedAt)>();
                if (coll.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in coll.Value.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.Object) continue;
                        var body = entry;
                        // An entry is treated as a wrapper only when it has both an "id" and an
                        // object "data". Otherwise the entry itself is the document body.
                        if (entry.TryGetProperty("data", out var nestedData) && nestedData.ValueKind == JsonValueKind.Object && entry.TryGetProperty("id", out _)) body = nestedData;
                        string id = "";
                        // Id precedence is the entry's string "id", then the body's, then a
                        // generated "doc_" plus 12 hex characters. Non-string ids count as
                        // missing.
                        if (entry.TryGetProperty("id", out var topId) && topId.ValueKind == JsonValueKind.String) id = topId.GetString() ?? "";
                        else if (body.TryGetProperty("id", out var dataId) && dataId.ValueKind == JsonValueKind.String) id = dataId.GetString() ?? "";
                        if (string.IsNullOrEmpty(id)) id = "doc_" + Guid.NewGuid().ToString("N").Substring(0, 12);
                        var rawJson = body.GetRawText();
                        // Writes the chosen id into bodies that lack one, so a stored body always
                        // carries its id.
                        if (!body.TryGetProperty("id", out _))
                        { try { if (JsonNode.Parse(rawJson) is JsonObject bodyObj) { bodyObj["id"] = id; rawJson = bodyObj.ToJsonString(); } } catch { } }
                        long updMs = fallbackUpdatedAt;
                        // Takes the first positive integer "updatedAt" from the entry, then the
                        // body. Otherwise the import time is used.
                        if (entry.TryGetProperty("updatedAt", out var topUpd) && topUpd.ValueKind == JsonValueKind.Number && topUpd.TryGetInt64(out var topUpdMs) && topUpdMs > 0) updMs = topUpdMs;
                        else if (body.TryGetProperty("updatedAt", out var dataUpd) && dataUpd.ValueKind == JsonValueKind.Number && dataUpd.TryGetInt64(out var dataUpdMs) && dataUpdMs > 0) updMs = dataUpdMs;
                        rows.Add((id, rawJson, updMs)); total++;
                    }
                }
                else if (coll.Value.ValueKind == JsonValueKind.Object)
                {
                    // In the map shape the property name is the id. Every row gets the import
                    // time, since timestamps are not read from this shape.
                    foreach (var prop in coll.Value.EnumerateObject())
                    {
                        if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                        var id = string.IsNullOrEmpty(prop.Name) ? ("doc_" + Guid.NewGuid().ToString("N").Substring(0, 12)) : prop.Name;
                        var docToRestore = prop.Value;
                        // Any object "data" inside a map value is unwrapped, with no requirement
                        // for an "id".
                        if (prop.Value.TryGetProperty("data", out var nested) && nested.ValueKind == JsonValueKind.Object) docToRestore = nested;
                        var rawJson = docToRestore.GetRawText();
                        try { if (JsonNode.Parse(rawJson) is JsonObject bodyObj && !bodyObj.ContainsKey("id")) { bodyObj["id"] = id; rawJson = bodyObj.ToJsonString(); } } catch { }
                        rows.Add((id, rawJson, fallbackUpdatedAt)); total++;
                    }
                }
                // A replace overwrites unconditionally; a merge keeps stored rows that are newer.
                if (rows.Count > 0) UpsertRemoteBatchLocally(coll.Name, rows, replace);
            }
            // The company document is read only from the root, so a company object nested under
            // "data" is not applied.
            if (root.TryGetProperty("company", out var company) && company.ValueKind == JsonValueKind.Object)
            {
                var existingComp = GetDoc("settings", "company");
                // The backup's company is written only when the existing company document is
                // absent or its "exists" flag is not true.
                if (existingComp == null || !existingComp.Value.TryGetProperty("exists", out var existsProp) || !existsProp.GetBoolean()) PutDoc("settings", "company", company.GetRawText(), fallbackUpdatedAt);
            }
            // When the restore leaves no users, `ResetAdminPin` is called with fixed admin
            // credentials.
            if (ListUsers().Count == 0) ResetAdminPin("1234", "admin");
            return total;
        }
        /// <summary>Restore from an FenroDex-format .sqlite snapshot.
        /// The snapshot schema is `(collection TEXT, id TEXT, data TEXT, updated_at INTEGER, deleted INTEGER)`
        /// — matches this app's own SQLitePersistenceProvider exactly. Reads every row of this file's
        /// own schema, wipes local first when replace=true, then bulk-loads via the same upsert path.</summary>
        public int RestoreDatabaseFromSqliteFile(string sqlitePath, bool replace = true)
        {
            // Checked before the backup and wipe, so a wrong path leaves the current store intact.
            if (!File.Exists(sqlitePath)) throw new FileNotFoundException("SQLite backup file not found", sqlitePath);
            if (replace)
            {
                try { if (ListCollections().Count > 0) { var backupFile = Path.Combine(GetBackupDirectory(), $"fenrodex-pre-restore-{DateTime.Now:yyyy-MM-dd_HHmmss}.json"); CreateBackupFile(backupFile); } } catch { }
                WipeAllLocalDocs();
            }
            // Grouping ignores case, so "Menu" and "menu" rows are loaded together under whichever
            // spelling appeared first.
            var rowsByColl = new Dictionary<string, List<(string Id, string Json, long UpdatedAt)>>(StringComparer.OrdinalIgnoreCase);
            int total = 0;
            long defaultUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Opened read-only, so the snapshot file itself is never modified.
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqlitePath, Mode = SqliteOpenMode.ReadOnly }.ToString());
            conn.Open();
            using var cmd = new SqliteCommand("SELECT collection, id, data, updated_at FROM docs", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var coll = reader.IsDBNull(0) ? "" : reader.GetString(0);
                var id = reader.IsDBNull(1) ? "" : reader.GetString(1);
                var json = reader.IsDBNull(2) ? "{}" : reader.GetString(2);
                // A null or non-positive updated_at falls back to the import time. A null data
                // value becomes "{}".
                var updAt = reader.IsDBNull(3) ? defaultUpdatedAt : reader.GetInt64(3);
                // Rows with no collection or id are dropped and not counted in the returned total.
                if (string.IsNullOrEmpty(coll) || string.IsNullOrEmpty(id)) continue;
                if (!rowsByColl.TryGetValue(coll, out var list)) { list = new List<(string, string, long)>(); rowsByColl[coll] = list; }
                list.Add((id, json, updAt > 0 ? updAt : defaultUpdatedAt)); total++;
            }
            foreach (var kv in rowsByColl)
            {
                if (kv.Value.Count == 0) continue;
                UpsertRemoteBatchLocally(kv.Key, kv.Value, replace);
            }
            // When the restored rows leave no users, `ResetAdminPin` is called with the same fixed
            // admin credentials as the JSON restore.
            if (ListUsers().Count == 0) ResetAdminPin("1234", "admin");
            return total;
        }
    }
}
