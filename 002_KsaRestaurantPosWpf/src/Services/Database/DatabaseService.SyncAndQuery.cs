/*
 * Synchronises a local document table with a cloud endpoint and reads that table for queries,
 * counts, branch names and invoice counts. Every row lives in one `docs` table keyed by collection
 * and id, with a JSON `data` body and a millisecond `updated_at` stamp. SyncWithAwsLambdaAsync
 * claims an interlocked flag, optionally checks the cloud and wipes local rows, pushes rows
 * changed since the push cursor, then pulls collections and upserts them before advancing and
 * saving both cursors. Reads use PostgreSQL when active, then SQL Server, with SQLite as the
 * remaining path. The branch code and the invoice count are cached under `_statsCacheLock`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Npgsql;
using Microsoft.Data.SqlClient;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns success, the number of documents pushed and pulled, and a status message that is
        /// also stored in `_lastAwsSyncStatus`. `fullSync` and `pullOnly` force a full pull, and
        /// `pullOnly` also skips the push. `resetLocal` wipes local rows before downloading
        /// everything. `onProgress` receives each status string. Exceptions inside the main body
        /// are turned into a false result rather than thrown.
        /// </summary>
        public async Task<(bool success, int pushed, int pulled, string message)> SyncWithAwsLambdaAsync(bool fullSync = false, bool resetLocal = false, bool pullOnly = false, Action<string>? onProgress = null)
        {
            // This returns before the running flag is touched, so there is nothing to release.
            if (!_config.AwsSyncEnabled || string.IsNullOrWhiteSpace(_config.AwsLambdaUrl))
            {
                return (false, 0, 0, "AWS Lambda Cloud Sync is not enabled or URL is empty.");
            }

            // Mutex: Prevent overlapping syncs
            if (Interlocked.CompareExchange(ref _isAwsSyncRunning, 1, 0) != 0)
            {
                // A reset or full sync waits for the running sync rather than being dropped. A
                // plain sync instead reports success with zero counts, so periodic callers treat
                // an overlap as a no-op.
                if (resetLocal || fullSync)
                {
                    // Wait up to 9 seconds for running sync to finish before resetting local DB
                    for (int waitCount = 0; waitCount < 45; waitCount++)
                    {
                        // Each pass sleeps and then tries to claim the flag itself; the retry
                        // count times the 200 ms delay gives the wait limit.
                        await Task.Delay(200);
                        // After a successful claim this call owns the flag, and the finally block
                        // further down clears it.
                        if (Interlocked.CompareExchange(ref _isAwsSyncRunning, 1, 0) == 0) break;
                        // By the last pass the final claim has already failed. This return comes
                        // before the try block, so it leaves the other sync's flag set.
                        if (waitCount == 44) return (false, 0, 0, "Another cloud sync is currently running. Please wait a moment and try again.");
                    }
                }
                else
                {
                    // Returning here before the try block means the finally block never clears a
                    // flag this call did not set.
                    return (true, 0, 0, "Sync already in progress.");
                }
            }

            // These counters are declared outside the try block so the catch block can report how
            // far the sync got before failing.
            int pushedCount = 0;
            int pulledCount = 0;

            // The finally block runs on every exit from here on, including errors, so the flag
            // claimed above is always released.
            try
            {
                // 1. HEALTH CHECK & RESET
                if (resetLocal)
                {
                    // The cloud is checked before anything destructive happens, so an unreachable
                    // endpoint returns false with local data untouched.
                    _lastAwsSyncStatus = "Verifying Cloud API before resetting local database...";
                    onProgress?.Invoke(_lastAwsSyncStatus);
                    var test = await DbConfig.TestAwsLambdaAsync(_config.AwsLambdaUrl, _config.AwsApiKey);
                    bool reachable = test.success;
                    string testMsg = test.message;
                    if (!reachable)
                    {
                        _lastAwsSyncStatus = $"Cloud unreachable: {testMsg}";
                        return (false, 0, 0, $"Cannot reset local database because Cloud API is unreachable: {testMsg}");
                    }

                    // Backup the existing local database before wiping it so operators can roll back
                    // if anything goes wrong. Best-effort: if the backup fails the reset still proceeds
                    // (the user explicitly requested a destructive reset).
                    _lastAwsSyncStatus = "Backing up & clearing local client database...";
                    onProgress?.Invoke(_lastAwsSyncStatus);
                    try
                    {
                        // A backup is written only when ListCollections reports at least one
                        // collection.
                        if (ListCollections().Count > 0)
                        {
                            // The backup name carries the local time to the second, so repeated
                            // resets do not overwrite each other's files.
                            string backupFile = Path.Combine(GetBackupDirectory(), $"fenrodex-pre-cloud-sync-{DateTime.Now:yyyy-MM-dd_HHmmss}.json");
                            CreateBackupFile(backupFile);
                        }
                    }
                    catch { /* never block the reset on a backup failure */ }

                    WipeAllLocalDocs();
                }

                _lastAwsSyncStatus = resetLocal ? "Downloading all masters & transactions from Cloud..." : "Syncing...";
                onProgress?.Invoke(_lastAwsSyncStatus);

                // The cursors are loaded here, before the count check and the push scan read
                // `_lastAwsPullTimestamp` and `_lastAwsPushTimestamp`.
                LoadAwsSyncCursors();

                // After a reset the table was just wiped, so the counts are taken as zero without
                // querying.
                int localItemsCount = resetLocal ? 0 : CountDocs("items");
                int localInvCount = resetLocal ? 0 : CountDocs("vouchers");
                // If either items or vouchers is empty, the store is treated as unseeded. For
                // example, 120 items and 0 vouchers give true, which queries every collection in
                // full; local changes since the push cursor are still pushed first.
                bool needsFullPull = localItemsCount == 0 || localInvCount == 0;

                // Any one of these conditions switches the pull to whole-collection queries over
                // the long collection list.
                bool isInitialPull = _lastAwsPullTimestamp <= 0 || fullSync || resetLocal || pullOnly || needsFullPull;

                // This is captured before any network work. It serves as the default stamp for
                // pulled documents, the upper limit for stored stamps, and the minimum new value
                // for both cursors.
                long syncStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // 2. PUSH DELTAS (Local changes to Cloud)
                if (!resetLocal && !pullOnly && _lastAwsPullTimestamp > 0)
                {
                    var localChanges = new List<(string collection, string id, string data, long updatedAt)>();
                    // The query takes rows strictly newer than the push cursor and excludes
                    // `_sync_meta` rows and stamps of 1000 or below. It returns every such row,
                    // oldest first, since the push cursor moves past all of them below.
                    string sqlQuery = "SELECT collection, id, data, updated_at FROM docs WHERE collection <> '_sync_meta' AND updated_at > @since AND updated_at > 1000 ORDER BY updated_at ASC";

                    // The active server backend is read, or SQLite when neither is active.
                    if (_isPostgresActive)
                    {
                        using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                        {
                            conn.Open();
                            using (var cmd = new NpgsqlCommand(sqlQuery, conn))
                            {
                                cmd.Parameters.AddWithValue("@since", _lastAwsPushTimestamp);
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read()) localChanges.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3)));
                                }
                            }
                        }
                    }
                    else if (_isSqlServerActive)
                    {
                        using (var conn = new Microsoft.Data.SqlClient.SqlConnection(_config.BuildSqlServerConnectionString()))
                        {
                            conn.Open();
                            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sqlQuery, conn))
                            {
                                cmd.Parameters.AddWithValue("@since", _lastAwsPushTimestamp);
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read()) localChanges.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3)));
                                }
                            }
                        }
                    }
                    else
                    {
                        using (var conn = new SqliteConnection(_sqliteConnectionString))
                        {
                            conn.Open();
                            using (var cmd = new SqliteCommand(sqlQuery, conn))
                            {
                                cmd.Parameters.AddWithValue("@since", _lastAwsPushTimestamp);
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read()) localChanges.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3)));
                                }
                            }
                        }
                    }

                    // This tracks the highest stamp among the rows that parsed. It starts at the
                    // old cursor so it can only move forward.
                    long maxPushedStamp = _lastAwsPushTimestamp;

                    // Batch push to cloud in chunks of 40 documents
                    for (int i = 0; i < localChanges.Count; i += 40)
                    {
                        var chunk = localChanges.Skip(i).Take(40).ToList();
                        var opsList = new List<object>();

                        foreach (var doc in chunk)
                        {
                            try
                            {
                                // The body is parsed and its root cloned so the element outlives
                                // the disposed JsonDocument. A row whose JSON fails to parse is
                                // skipped silently and does not raise the max stamp.
                                using var docNode = JsonDocument.Parse(doc.data);
                                // Each row becomes a merge-mode `set` op carrying its own
                                // `updated_at` as `at`.
                                opsList.Add(new { op = "set", collection = doc.collection, id = doc.id, data = docNode.RootElement.Clone(), options = new { merge = true, at = doc.updatedAt } });
                                // The max stamp grows as rows are parsed, before the batch is
                                // sent; a batch that fails ends the sync before the cursor is set.
                                if (doc.updatedAt > maxPushedStamp) maxPushedStamp = doc.updatedAt;
                            }
                            catch { }
                        }

                        if (opsList.Count > 0)
                        {
                            var resp = await SendAwsDbRequestAsync(new { op = "batch", ops = opsList });
                            // A response with a value counts the whole batch as pushed. A null
                            // response fails the sync like a refused request, so the cursor keeps
                            // these rows for the next sync.
                            if (!resp.HasValue) throw new HttpRequestException("Cloud endpoint returned no result for a batch.");
                            pushedCount += opsList.Count;
                        }
                    }

                    // The push cursor becomes the later of the newest pushed stamp and the sync
                    // start, so rows stamped before this sync began are not scanned again.
                    _lastAwsPushTimestamp = Math.Max(maxPushedStamp, syncStartMs);
                }

                // 3. PULL DELTAS (Cloud updated docs to local)
                string[] collectionsToPull = isInitialPull
                    ? new[] { "settings", "branches", "users", "roles", "staff", "devices", "groups", "itemGroups", "categories", "masters", "items", "ledgers", "parties", "tables", "floors", "printTemplates", "sectionPrintTemplates", "vouchers", "sessions", "auditVoids", "manufacturingOrders", "quotations", "recipes", "goldRates", "rooms", "godowns", "machines", "resources" }
                    : new[] { "settings", "branches", "users", "roles", "staff", "groups", "itemGroups", "masters", "items", "ledgers", "tables", "printTemplates", "sectionPrintTemplates", "vouchers", "sessions" };

                // Starting from the current pull cursor keeps this maximum from ever dropping
                // below it.
                long maxPulledStamp = _lastAwsPullTimestamp;
                // Set when a delta page of voucher changes comes back full: more are waiting, so
                // the pull cursor stops at that page's last stamp and the next sync fetches on.
                long voucherPageEnd = 0;

                foreach (var col in collectionsToPull)
                {
                    // Per-collection progress is reported only on a full pull, where downloads can
                    // be large.
                    if (isInitialPull && onProgress != null)
                    {
                        onProgress($"Downloading '{col}' from Cloud ({pulledCount:N0} records downloaded so far)...");
                    }
                    // Use 'changes' op for vouchers in a delta sync, 'query' op otherwise
                    object payload = (isInitialPull || col != "vouchers")
                        ? new { op = "query", collection = col }
                        : new { op = "changes", collection = col, since = _lastAwsPullTimestamp, limit = 500 };

                    // Only an array response is processed. A null or non-array reply skips this
                    // collection and moves on to the next.
                    var resp = await SendAwsDbRequestAsync(payload);
                    if (resp.HasValue && resp.Value.ValueKind == JsonValueKind.Array)
                    {
                        int pageCount = resp.Value.GetArrayLength();
                        if (!isInitialPull && col == "vouchers" && pageCount >= 500 && resp.Value[pageCount - 1].ValueKind == JsonValueKind.Object && resp.Value[pageCount - 1].TryGetProperty("updatedAt", out var pageEndProp) && pageEndProp.TryGetInt64(out long pageEnd)) voucherPageEnd = pageEnd;
                        var pulledDocs = new List<(string id, string data, long updatedAt)>();

                        foreach (var item in resp.Value.EnumerateArray())
                        {
                            // Non-object entries are ignored. Entries without a non-empty string
                            // `id` are ignored as well, since they cannot be keyed locally.
                            if (item.ValueKind != JsonValueKind.Object) continue;

                            string docId = item.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String ? idProp.GetString() ?? "" : "";
                            if (string.IsNullOrEmpty(docId)) continue;

                            // Skip system config markers
                            if (col == "settings" && (docId == "vouchers_delta" || docId == "vouchers_snapshot")) continue;

                            // Handle delete ops
                            if ((item.TryGetProperty("deleted", out var delProp) && delProp.ValueKind == JsonValueKind.True) ||
                                (item.TryGetProperty("_deleted", out var oldDelProp) && oldDelProp.ValueKind == JsonValueKind.True))
                            {
                                // Either the `deleted` or `_deleted` flag removes the local copy.
                                // After a reset the table is already empty, so nothing is deleted.
                                // Deletions count neither toward `pulledCount` nor toward the pull
                                // cursor.
                                if (!resetLocal) DeleteDoc(col, docId, true);
                                continue;
                            }

                            // The stamp defaults to the sync start and is replaced by a positive
                            // integer top-level `updatedAt` when present.
                            long docStamp = syncStartMs;
                            if (item.TryGetProperty("updatedAt", out var updAtProp) && updAtProp.ValueKind == JsonValueKind.Number && updAtProp.TryGetInt64(out long updAtVal) && updAtVal > 0)
                            {
                                docStamp = updAtVal;
                            }

                            string docDataStr;
                            // When the entry wraps its body in an object `data`, that body is
                            // stored. Otherwise the whole entry is stored as the document.
                            if (item.TryGetProperty("data", out var dataProp) && dataProp.ValueKind == JsonValueKind.Object)
                            {
                                docDataStr = dataProp.GetRawText();
                                // A body without its own `id` gets the envelope id injected. If
                                // re-parsing fails, the raw body is stored unchanged.
                                if (!dataProp.TryGetProperty("id", out _))
                                {
                                    try
                                    {
                                        var jsonObj = JsonNode.Parse(docDataStr) as JsonObject;
                                        if (jsonObj != null)
                                        {
                                            jsonObj["id"] = docId;
                                            docDataStr = jsonObj.ToJsonString();
                                        }
                                    }
                                    catch { }
                                }

                                // The body's own `updatedAt` is used only when no top-level stamp
                                // was found, that is, while the stamp still equals the sync start.
                                if (docStamp == syncStartMs && dataProp.TryGetProperty("updatedAt", out var innerUpdProp) && innerUpdProp.ValueKind == JsonValueKind.Number && innerUpdProp.TryGetInt64(out long innerUpdVal) && innerUpdVal > 0)
                                {
                                    docStamp = innerUpdVal;
                                }
                            }
                            else
                            {
                                docDataStr = item.GetRawText();
                            }

                            // A delta pull queries non-voucher collections in full, so this drops
                            // documents older than the pull cursor while keeping unstamped ones.
                            // For example, with a cursor of 5000, a document stamped 4000 is
                            // skipped and one with no stamp is kept. Vouchers skip this check
                            // because their request already asked only for changes since the
                            // cursor.
                            if (!isInitialPull && col != "vouchers" && docStamp < _lastAwsPullTimestamp && docStamp != syncStartMs) continue;

                            // The stored stamp must be above 1000 and not later than the sync
                            // start; otherwise the sync start is used. For example, with a start
                            // of 50,000, a stamp of 40,000 is kept, while 60,000 and 500 are both
                            // stored as 50,000.
                            long finalStamp = (docStamp > 1000 && docStamp <= syncStartMs) ? docStamp : syncStartMs;
                            pulledDocs.Add((docId, docDataStr, finalStamp));
                            pulledCount++;
                            // The pull cursor follows the unclamped stamp, so a document stamped
                            // after the sync start still raises it.
                            if (docStamp > maxPulledStamp) maxPulledStamp = docStamp;
                        }

                        if (pulledDocs.Count > 0)
                        {
                            // Each collection is written in one batch call after all its entries
                            // are parsed, and only when at least one document survived the
                            // filters.
                            UpsertRemoteBatchLocally(col, pulledDocs, isInitialPull);
                            if (isInitialPull && onProgress != null)
                            {
                                onProgress($"Saved {pulledDocs.Count:N0} '{col}' records to local PostgreSQL ({pulledCount:N0} total)...");
                            }
                        }
                    }
                }

                // This second stamp is taken after the pull, so it is later than every push and
                // pull made above.
                long updatedSyncStamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (isInitialPull)
                {
                    // A fresh pull covers EVERYTHING in the cloud, so the upload cursor resets to
                    // "now" — every doc stamped before this moment is already in the cloud and
                    // must not be re-uploaded.
                    _lastAwsPushTimestamp = updatedSyncStamp;
                    _lastAwsPullTimestamp = Math.Max(maxPulledStamp, updatedSyncStamp);
                    // `_lastSyncTimestamp` is updated only on a full pull.
                    _lastSyncTimestamp = updatedSyncStamp;
                }
                else
                {
                    // Delta push only sends docs stamped from the PRIOR push cursor (the scan is
                    // `updated_at > _lastAwsPushTimestamp`), so advancing by syncStartMs here is safe.
                    // Anything already pulled above is NOT within (oldCursor -> syncStartMs], so it is
                    // never echoed back to the cloud.
                    _lastAwsPushTimestamp = Math.Max(_lastAwsPushTimestamp, syncStartMs);
                    // The pull cursor moves to the later of the newest pulled stamp and the sync
                    // start, unless a full page of voucher changes left more waiting.
                    _lastAwsPullTimestamp = voucherPageEnd > 0 ? voucherPageEnd : Math.Max(maxPulledStamp, syncStartMs);
                }
                // The cursors are saved only when every step above succeeded. An exception skips
                // this call, although the in-memory push cursor may already have been moved by the
                // push step.
                SaveAwsSyncCursors();

                _lastAwsSyncTime = DateTime.Now;
                // Status text distinguishes a reset download from a normal two-way sync and
                // includes the local completion time.
                _lastAwsSyncStatus = resetLocal
                    ? $"Local DB Cleared & Downloaded {pulledCount:N0} records from Cloud at {_lastAwsSyncTime:HH:mm:ss}"
                    : $"Synced ({pushedCount} pushed, {pulledCount:N0} pulled) at {_lastAwsSyncTime:HH:mm:ss}";
                onProgress?.Invoke(_lastAwsSyncStatus);

                return (true, pushedCount, pulledCount, _lastAwsSyncStatus);
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result that still reports the counts reached so
                // far. The finally block then releases the flag.
                _lastAwsSyncStatus = $"Sync error: {ex.Message}";
                return (false, pushedCount, pulledCount, _lastAwsSyncStatus);
            }
            finally
            {
                Interlocked.Exchange(ref _isAwsSyncRunning, 0);
            }
        }


        /// <summary>
        /// Loads every document in the collection newest first and wraps each as `{ id, data,
        /// updatedAt }`. It then filters in memory by a spec shaped like `{ where: [[field, op,
        /// value], ...], limit: n }`. The result is always a JSON array element, empty when nothing
        /// matches, never null.
        /// </summary>
        public JsonElement? QueryDocs(string collection, object? specObj = null)
        {
            var resultList = new List<JsonElement>();

            if (_isPostgresActive)
            {
                // Up to three attempts are made, with a blocking 100 ms sleep between failures;
                // `break` ends the loop after a full read.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Rows read by a failed attempt are dropped before the next one.
                    resultList.Clear();
                    try
                    {
                        using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                        {
                            conn.Open();
                            using (var cmd = new NpgsqlCommand("SELECT id, data, updated_at FROM docs WHERE collection = @col ORDER BY updated_at DESC", conn))
                            {
                                cmd.Parameters.AddWithValue("@col", collection);
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        string id = reader.GetString(0);
                                        string json = reader.GetString(1);
                                        long stamp = reader.GetInt64(2);
                                        try
                                        {
                                            using var doc = JsonDocument.Parse(json);
                                            var wrapped = new { id = id, data = doc.RootElement.Clone(), updatedAt = stamp };
                                            // Wrapping through SerializeToElement gives each
                                            // result its own element, independent of the disposed
                                            // JsonDocument. Rows whose body fails to parse are
                                            // left out.
                                            resultList.Add(JsonSerializer.SerializeToElement(wrapped));
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        // After the third failure, the method carries on with whatever rows were
                        // collected and never falls back to SQLite.
                        if (attempt < 3) System.Threading.Thread.Sleep(100);
                    }
                }
            }
            else if (_isSqlServerActive)
            {
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    resultList.Clear();
                    try
                    {
                        using (var conn = new Microsoft.Data.SqlClient.SqlConnection(_config.BuildSqlServerConnectionString()))
                        {
                            conn.Open();
                            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT id, data, updated_at FROM docs WHERE collection = @col ORDER BY updated_at DESC", conn))
                            {
                                cmd.Parameters.AddWithValue("@col", collection);
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        string id = reader.GetString(0);
                                        string json = reader.GetString(1);
                                        long stamp = reader.GetInt64(2);
                                        try
                                        {
                                            using var doc = JsonDocument.Parse(json);
                                            var wrapped = new { id = id, data = doc.RootElement.Clone(), updatedAt = stamp };
                                            resultList.Add(JsonSerializer.SerializeToElement(wrapped));
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt < 3) System.Threading.Thread.Sleep(100);
                    }
                }
            }

            // SQLite is read only when neither server backend is active. When a server backend is
            // active and fails, this returns an empty or short list rather than local rows.
            if (resultList.Count == 0 && !_isPostgresActive && !_isSqlServerActive)
            {
                using (var conn = new SqliteConnection(_sqliteConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqliteCommand("SELECT id, data, updated_at FROM docs WHERE collection = @col ORDER BY updated_at DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@col", collection);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string id = reader.GetString(0);
                                string json = reader.GetString(1);
                                long stamp = reader.GetInt64(2);
                                try
                                {
                                    using var doc = JsonDocument.Parse(json);
                                    var wrapped = new { id = id, data = doc.RootElement.Clone(), updatedAt = stamp };
                                    resultList.Add(JsonSerializer.SerializeToElement(wrapped));
                                }
                                catch { }
                            }
                        }
                    }
                }
            }

            if (specObj != null)
            {
                try
                {
                    // The spec is round-tripped through JSON, so an anonymous object, a dictionary
                    // or a JsonElement all end up in the same shape.
                    string specJson = JsonSerializer.Serialize(specObj);
                    using var specDoc = JsonDocument.Parse(specJson);
                    JsonElement spec = specDoc.RootElement;

                    // Each clause re-filters the list left by the one before it, so clauses
                    // combine with AND.
                    if (spec.TryGetProperty("where", out var whereArr) && whereArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var w in whereArr.EnumerateArray())
                        {
                            // Clauses with fewer than three elements are ignored. A non-string
                            // field or operator throws into the outer catch, which returns the
                            // list as filtered so far and skips the limit.
                            if (w.GetArrayLength() >= 3)
                            {
                                string field = w[0].GetString() ?? "";
                                string op = w[1].GetString() ?? "==";
                                var val = w[2];

                                resultList = resultList.Where(d =>
                                {
                                    // Wrappers without `data` never match any clause.
                                    if (!d.TryGetProperty("data", out var dataObj)) return false;

                                    bool fieldFound = false;
                                    JsonElement docVal = default;

                                    // The lookup order is: the field in `data`, then the other
                                    // form of `branchId`/`branch_id` in `data`, then the other
                                    // form of `updatedAt`/`updated_at` in `data`, then that other
                                    // form on the wrapper itself. On the wrapper, only a field
                                    // named `updated_at` can reach the row stamp `updatedAt`.
                                    if (dataObj.TryGetProperty(field, out docVal)) fieldFound = true;
                                    else
                                    {
                                        string alt = field == "branchId" ? "branch_id" : (field == "branch_id" ? "branchId" : "");
                                        if (!string.IsNullOrEmpty(alt) && dataObj.TryGetProperty(alt, out docVal)) fieldFound = true;
                                        else
                                        {
                                            string dataAlt = field == "updatedAt" ? "updated_at" : (field == "updated_at" ? "updatedAt" : "");
                                            if (!string.IsNullOrEmpty(dataAlt) && dataObj.TryGetProperty(dataAlt, out docVal)) fieldFound = true;
                                            else
                                            {
                                                string topAlt = field == "branchId" ? "branch_id" : (field == "branch_id" ? "branchId" : (field == "updatedAt" ? "updated_at" : (field == "updated_at" ? "updatedAt" : "")));
                                                if (!string.IsNullOrEmpty(topAlt) && d.TryGetProperty(topAlt, out docVal)) fieldFound = true;
                                            }
                                        }
                                    }

                                    if (fieldFound)
                                    {
                                        if (op == "==" || op == "="
                                            || (op == "array-contains" && docVal.ValueKind == JsonValueKind.Array
                                                && docVal.EnumerateArray().Any(e =>
                                                    (e.ValueKind == JsonValueKind.String || e.ValueKind == JsonValueKind.Number || e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False)
                                                    && (val.ValueKind == e.ValueKind
                                                        ? (val.ValueKind == JsonValueKind.String ? val.GetString() == e.GetString() : val.GetRawText() == e.GetRawText())
                                                        : false))))
                                        {
                                            // A matched `array-contains` was settled above.
                                            if (op == "array-contains") return true;
                                            // For `==` or `=`, the kinds must agree. Strings
                                            // compare exactly, numbers match within 0.0001 (for
                                            // example, 10 matches 10.00005), and booleans match by
                                            // kind. Null, object and array values never match.
                                            if (val.ValueKind == JsonValueKind.String) return docVal.ValueKind == JsonValueKind.String && docVal.GetString() == val.GetString();
                                            if (val.ValueKind == JsonValueKind.Number) return docVal.ValueKind == JsonValueKind.Number && Math.Abs(docVal.GetDouble() - val.GetDouble()) < 0.0001;
                                            if (val.ValueKind == JsonValueKind.True || val.ValueKind == JsonValueKind.False) return docVal.ValueKind == val.ValueKind;
                                        }
                                        else if (op == ">" || op == ">=" || op == "<" || op == "<=")
                                        {
                                            // Range operators compare numbers numerically and
                                            // strings ordinally, so "Z" sorts before "a". Mixed
                                            // kinds fall through to no match.
                                            if (docVal.ValueKind == JsonValueKind.Number && val.ValueKind == JsonValueKind.Number)
                                            {
                                                double docNum = docVal.GetDouble();
                                                double valNum = val.GetDouble();
                                                if (op == ">") return docNum > valNum;
                                                if (op == ">=") return docNum >= valNum;
                                                if (op == "<") return docNum < valNum;
                                                if (op == "<=") return docNum <= valNum;
                                            }
                                            else if (docVal.ValueKind == JsonValueKind.String && val.ValueKind == JsonValueKind.String)
                                            {
                                                string docStr = docVal.GetString() ?? "";
                                                string valStr = val.GetString() ?? "";
                                                int cmp = string.Compare(docStr, valStr, StringComparison.Ordinal);
                                                if (op == ">") return cmp > 0;
                                                if (op == ">=") return cmp >= 0;
                                                if (op == "<") return cmp < 0;
                                                if (op == "<=") return cmp <= 0;
                                            }
                                        }
                                    }
                                    // Missing fields, unknown operators and unmatched kinds all
                                    // exclude the document.
                                    return false;
                                }).ToList();
                            }
                        }
                    }

                    // The limit is applied after filtering. Because rows are newest first, it
                    // keeps the most recent matches. A missing, non-integer or non-positive limit
                    // is ignored.
                    if (spec.TryGetProperty("limit", out var limitProp) && limitProp.TryGetInt32(out int limit) && limit > 0)
                    {
                        resultList = resultList.Take(limit).ToList();
                    }
                }
                catch { }
            }

            return JsonSerializer.SerializeToElement(resultList);
        }

        /// <summary>
        /// Counts the rows in one collection. When a server backend throws, control falls through
        /// and the SQLite table is counted instead. A SQLite failure is not caught here and
        /// propagates to the caller.
        /// </summary>
        private int CountDocs(string collection)
        {
            if (_isPostgresActive)
            {
                try
                {
                    using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                    {
                        conn.Open();
                        using (var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM docs WHERE collection = @col", conn))
                        {
                            cmd.Parameters.AddWithValue("@col", collection);
                            // Convert.ToInt32 accepts whichever integer type the driver returns
                            // for COUNT.
                            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                        }
                    }
                }
                catch { }
            }
            else if (_isSqlServerActive)
            {
                try
                {
                    using (var conn = new Microsoft.Data.SqlClient.SqlConnection(_config.BuildSqlServerConnectionString()))
                    {
                        conn.Open();
                        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT COUNT(*) FROM docs WHERE collection = @col", conn))
                        {
                            cmd.Parameters.AddWithValue("@col", collection);
                            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                        }
                    }
                }
                catch { }
            }
            using (var conn = new SqliteConnection(_sqliteConnectionString))
            {
                conn.Open();
                using (var cmd = new SqliteCommand("SELECT COUNT(*) FROM docs WHERE collection = @col", conn))
                {
                    cmd.Parameters.AddWithValue("@col", collection);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
        }

        /// <summary>
        /// Returns the `code` of the `b_main` branch document, or "MAIN" when it is missing, blank,
        /// not a string or unreadable. The fallback is cached as well, so later calls return it
        /// without reading the branch document again while the cache holds a value.
        /// </summary>
        public string GetActiveBranchCode()
        {
            lock (_statsCacheLock)
            {
                // The lock covers only the cache read, not the database read. Concurrent first
                // calls may therefore both read the branch, and each writes the same value.
                if (!string.IsNullOrWhiteSpace(_cachedBranchCode)) return _cachedBranchCode;
            }

            try
            {
                var branchRaw = GetDoc("branches", "b_main");
                if (branchRaw.HasValue && branchRaw.Value.TryGetProperty("data", out var data) && data.TryGetProperty("code", out var codeProp))
                {
                    string code = codeProp.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        lock (_statsCacheLock) { _cachedBranchCode = code; }
                        return code;
                    }
                }
            }
            catch { }

            lock (_statsCacheLock) { _cachedBranchCode = "MAIN"; }
            return "MAIN";
        }

        /// <summary>
        /// Not cached: this reads `b_main` on every call and falls back to "Main Branch" when the
        /// name is missing, blank or unreadable.
        /// </summary>
        public string GetActiveBranchName()
        {
            try
            {
                var branchRaw = GetDoc("branches", "b_main");
                if (branchRaw.HasValue && branchRaw.Value.TryGetProperty("data", out var data) && data.TryGetProperty("name", out var nameProp))
                {
                    string name = nameProp.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
            catch { }
            return "Main Branch";
        }

        /// <summary>
        /// Never returns an empty name. A blank id, a missing branch or a blank name all fall back
        /// to the active branch name.
        /// </summary>
        public string GetBranchName(string? branchId)
        {
            if (string.IsNullOrWhiteSpace(branchId)) return GetActiveBranchName();
            try
            {
                var branchRaw = GetDoc("branches", branchId);
                if (branchRaw.HasValue && branchRaw.Value.TryGetProperty("data", out var data) && data.TryGetProperty("name", out var nameProp))
                {
                    string name = nameProp.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
            catch { }
            return GetActiveBranchName();
        }

        /// <summary>
        /// Counts vouchers whose raw JSON text contains a `type` of SAL, POS or bill, written with
        /// either zero or one space after the colon. This is a text match on the stored JSON, not a
        /// parse, so other spacing or key order inside the value does not matter but other
        /// whitespace around the colon is not matched. The first successful count is cached and
        /// returned on every later call.
        /// </summary>
        public int GetInvoiceCount()
        {
            lock (_statsCacheLock)
            {
                if (_cachedInvoiceCount.HasValue) return _cachedInvoiceCount.Value;
            }

            int count = 0;
            bool success = false;

            if (_isPostgresActive)
            {
                try
                {
                    using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                    {
                        conn.Open();
                        using (var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM docs WHERE collection = 'vouchers' AND (data LIKE '%\"type\":\"SAL\"%' OR data LIKE '%\"type\": \"SAL\"%' OR data LIKE '%\"type\":\"POS\"%' OR data LIKE '%\"type\": \"POS\"%' OR data LIKE '%\"type\":\"bill\"%' OR data LIKE '%\"type\": \"bill\"%')", conn))
                        {
                            count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                            success = true;
                        }
                    }
                }
                catch { }
            }
            else if (_isSqlServerActive)
            {
                try
                {
                    using (var conn = new Microsoft.Data.SqlClient.SqlConnection(_config.BuildSqlServerConnectionString()))
                    {
                        conn.Open();
                        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT COUNT(*) FROM docs WHERE collection = 'vouchers' AND (data LIKE '%\"type\":\"SAL\"%' OR data LIKE '%\"type\": \"SAL\"%' OR data LIKE '%\"type\":\"POS\"%' OR data LIKE '%\"type\": \"POS\"%' OR data LIKE '%\"type\":\"bill\"%' OR data LIKE '%\"type\": \"bill\"%')", conn))
                        {
                            count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                            success = true;
                        }
                    }
                }
                catch { }
            }

            // SQLite is used when neither server backend is active or when the server query threw.
            if (!success)
            {
                try
                {
                    using (var conn = new SqliteConnection(_sqliteConnectionString))
                    {
                        conn.Open();
                        using (var cmd = new SqliteCommand("SELECT COUNT(*) FROM docs WHERE collection = 'vouchers' AND (data LIKE '%\"type\":\"SAL\"%' OR data LIKE '%\"type\": \"SAL\"%' OR data LIKE '%\"type\":\"POS\"%' OR data LIKE '%\"type\": \"POS\"%' OR data LIKE '%\"type\":\"bill\"%' OR data LIKE '%\"type\": \"bill\"%')", conn))
                        {
                            count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                            success = true;
                        }
                    }
                }
                catch
                {
                    // A failed SQLite count returns 0 without caching it, so the next call queries
                    // again.
                    count = 0;
                }
            }

            if (success)
            {
                // Only a successful count is cached, which keeps a transient failure from pinning
                // the value at 0.
                lock (_statsCacheLock) { _cachedInvoiceCount = count; }
            }
            return count;
        }
    }
}
