/*
 * Moves documents between the local docs table and a remote HTTP endpoint. ChangesDocs pages out
 * changed rows from whichever server database is active, falling back to SQLite, while
 * UpsertRemoteBatchLocally writes pulled rows into the active server backend and always into
 * SQLite as well. Outgoing single-record writes and deletes go through SendAwsDbRequestAsync,
 * which posts JSON to the URL built by GetAwsDbEndpointUrl and unwraps the reply, downloading and
 * optionally gunzipping a spilled snapshot and overlaying inline changes on it. Push and pull
 * cursors live in shared fields, are read from and written back to a _sync_meta document, and are
 * zeroed by WipeAllLocalDocs. Most database and network failures are swallowed, so callers see
 * empty results or nulls rather than exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using KsaRestaurantPos.Wpf.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;
using NpgsqlTypes;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns up to limit docs of one collection whose updated_at is strictly after since,
        /// oldest first with id breaking ties, each wrapped as an object with id, data, updatedAt
        /// and deleted, plus any further docs sharing the last one's updated_at, so that passing
        /// that stamp back as since misses none. deleted is always false here, since only rows
        /// present in docs are read.
        /// Example: since 1000 with rows stamped 900, 1200 and 1500 yields the 1200 and 1500 rows
        /// in that order, and passing 1500 back as since fetches the next page.
        /// </summary>
        public List<JsonElement> ChangesDocs(string collection, long since, int limit = 500)
        {
            var items = new List<JsonElement>();
            // A zero or negative limit falls back to 500 rather than returning nothing or
            // everything.
            int lim = limit > 0 ? limit : 500;

            // Only one server backend is queried; on success its branch returns directly and
            // SQLite is never read. If opening or querying throws, the outer catch drops any rows
            // already read and control falls through to the SQLite query below.
            if (_isPostgresActive)
            {
                try
                {
                    using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                    {
                        conn.Open();
                        using (var cmd = new NpgsqlCommand("SELECT id, data, updated_at FROM docs WHERE collection = @col AND updated_at > @since AND updated_at <= (SELECT MAX(updated_at) FROM (SELECT updated_at FROM docs WHERE collection = @col AND updated_at > @since ORDER BY updated_at ASC LIMIT @lim) AS page) ORDER BY updated_at ASC, id ASC", conn))
                        {
                            cmd.Parameters.AddWithValue("@col", collection);
                            cmd.Parameters.AddWithValue("@since", since);
                            cmd.Parameters.AddWithValue("@lim", lim);
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string id = reader.GetString(0);
                                    string dataJson = reader.GetString(1);
                                    long updatedAt = reader.GetInt64(2);
                                    try
                                    {
                                        // A row whose data column is not valid JSON is skipped
                                        // silently, so a page can hold fewer than lim items even
                                        // when more rows exist.
                                        using var parsed = JsonDocument.Parse(dataJson);
                                        // The anonymous object is serialized into a fresh element
                                        // before parsed is disposed, so the stored item does not
                                        // depend on parsed.
                                        items.Add(JsonSerializer.SerializeToElement(new { id, data = parsed.RootElement.Clone(), updatedAt, deleted = false }));
                                    }
                                    catch { }
                                }
                                return items;
                            }
                        }
                    }
                }
                catch { items.Clear(); }
            }
            else if (_isSqlServerActive)
            {
                try
                {
                    using (var conn = new SqlConnection(_config.BuildSqlServerConnectionString()))
                    {
                        conn.Open();
                        // SQL Server has no LIMIT, so the row cap goes into TOP; lim is an int, so
                        // the interpolation only ever inserts a number while collection and since
                        // stay parameters.
                        using (var cmd = new SqlCommand($"SELECT id, data, updated_at FROM docs WHERE collection = @col AND updated_at > @since AND updated_at <= (SELECT MAX(updated_at) FROM (SELECT TOP ({lim}) updated_at FROM docs WHERE collection = @col AND updated_at > @since ORDER BY updated_at ASC) AS page) ORDER BY updated_at ASC, id ASC", conn))
                        {
                            cmd.Parameters.AddWithValue("@col", collection);
                            cmd.Parameters.AddWithValue("@since", since);
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string id = reader.GetString(0);
                                    string dataJson = reader.GetString(1);
                                    long updatedAt = reader.GetInt64(2);
                                    try
                                    {
                                        using var parsed = JsonDocument.Parse(dataJson);
                                        items.Add(JsonSerializer.SerializeToElement(new { id, data = parsed.RootElement.Clone(), updatedAt, deleted = false }));
                                    }
                                    catch { }
                                }
                                return items;
                            }
                        }
                    }
                }
                catch { items.Clear(); }
            }

            // SQLite fallback / Local LAN
            try
            {
                // Reached when neither server backend is active, or when the active one threw
                // before returning.
                using (var conn = new SqliteConnection(_sqliteConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqliteCommand("SELECT id, data, updated_at FROM docs WHERE collection = @col AND updated_at > @since AND updated_at <= (SELECT MAX(updated_at) FROM (SELECT updated_at FROM docs WHERE collection = @col AND updated_at > @since ORDER BY updated_at ASC LIMIT @lim)) ORDER BY updated_at ASC, id ASC", conn))
                    {
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@since", since);
                        cmd.Parameters.AddWithValue("@lim", lim);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string id = reader.GetString(0);
                                string dataJson = reader.GetString(1);
                                long updatedAt = reader.GetInt64(2);
                                try
                                {
                                    using var parsed = JsonDocument.Parse(dataJson);
                                    items.Add(JsonSerializer.SerializeToElement(new { id, data = parsed.RootElement.Clone(), updatedAt, deleted = false }));
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }

            // Returns an empty list when SQLite also fails, so an error looks the same to the
            // caller as having no changes.
            return items;
        }

        /// <summary>
        /// Builds the POST target from the configured base URL: returns an empty string when none
        /// is configured, otherwise appends /api/db unless the normalized URL already ends with it
        /// in any letter case. Example: a base ending in /prod becomes one ending in /prod/api/db,
        /// while one already ending in /API/DB is returned unchanged.
        /// </summary>
        private string GetAwsDbEndpointUrl()
        {
            string url = DbConfig.NormalizeAwsUrl(_config.AwsLambdaUrl);
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }

            if (!url.EndsWith("/api/db", StringComparison.OrdinalIgnoreCase))
            {
                return url + "/api/db";
            }
            return url;
        }

        /// <summary>
        /// Posts payloadObj as JSON and returns the useful part of the reply, or null when no
        /// endpoint is configured or the body is blank. A status that is not a success code (a
        /// refused key, a server error), network and JSON parse errors are not caught here and
        /// reach the caller, so a sync fails instead of moving its cursors. The returned element is
        /// always a clone or freshly serialized, so it stays valid after doc is disposed.
        /// </summary>
        private async Task<JsonElement?> SendAwsDbRequestAsync(object payloadObj)
        {
            string endpoint = GetAwsDbEndpointUrl();
            if (string.IsNullOrEmpty(endpoint))
            {
                return null;
            }

            string json = JsonSerializer.Serialize(payloadObj);
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The bearer token is added only when an API key is configured, with surrounding
            // whitespace trimmed off.
            if (!string.IsNullOrWhiteSpace(_config.AwsApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.AwsApiKey.Trim());
            }

            using var resp = await _awsHttpClient.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Cloud endpoint responded with HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
            }

            string respBody = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(respBody))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(respBody);
            var root = doc.RootElement;

            // && binds tighter than ||, so the spillover path is taken either when __s3Spillover
            // is literally true or when an __s3Url property exists with any value.
            if (root.TryGetProperty("__s3Spillover", out var spill) && spill.ValueKind == JsonValueKind.True ||
                root.TryGetProperty("__s3Url", out _))
            {
                // url is preferred over __s3Url; if neither is a string, or the chosen one is
                // blank, the download is skipped and control falls through to the inline unwrap
                // below using the small reply itself.
                string? presignedUrl = null;
                if (root.TryGetProperty("url", out var pUrlElem) && pUrlElem.ValueKind == JsonValueKind.String)
                {
                    presignedUrl = pUrlElem.GetString();
                }
                else if (root.TryGetProperty("__s3Url", out var sUrlElem) && sUrlElem.ValueKind == JsonValueKind.String)
                {
                    presignedUrl = sUrlElem.GetString();
                }

                if (!string.IsNullOrWhiteSpace(presignedUrl))
                {
                    // The payload is fetched with a plain GET on the same client; the
                    // Authorization header above belongs to req and is not copied to this request.
                    byte[] downloadedBytes = await _awsHttpClient.GetByteArrayAsync(presignedUrl);
                    string downloadedJson;

                    // The first two bytes are checked against the gzip signature 0x1F 0x8B, so
                    // both compressed and plain bodies are accepted; anything else is decoded
                    // directly as UTF-8 text.
                    if (downloadedBytes.Length >= 2 && downloadedBytes[0] == 0x1F && downloadedBytes[1] == 0x8B)
                    {
                        using (var ms = new MemoryStream(downloadedBytes))
                        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                        using (var sr = new StreamReader(gz, Encoding.UTF8))
                        {
                            downloadedJson = await sr.ReadToEndAsync();
                        }
                    }
                    else
                    {
                        downloadedJson = Encoding.UTF8.GetString(downloadedBytes);
                    }

                    // A blank downloaded body skips the spill handling and also falls through to
                    // unwrapping the pointer reply itself.
                    if (!string.IsNullOrWhiteSpace(downloadedJson))
                    {
                        using var innerDoc = JsonDocument.Parse(downloadedJson);
                        // The S3 object is a serialized LambdaResult envelope `{ ok, result }`. Unwrap it the
                        // same way the inline path below does, cloning before `innerDoc` is disposed.
                        JsonElement spilled;
                        if (innerDoc.RootElement.ValueKind == JsonValueKind.Object && innerDoc.RootElement.TryGetProperty("result", out var innerWrappedResult))
                        {
                            spilled = innerWrappedResult.Clone();
                        }
                        else
                        {
                            spilled = innerDoc.RootElement.Clone();
                        }

                        // Apply the inline `delta` rows on top of the spilled snapshot, keyed by id.
                        if (spilled.ValueKind == JsonValueKind.Array && root.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Array && delta.GetArrayLength() > 0)
                        {
                            // Snapshot items that are not objects or lack a non-empty string id
                            // are dropped here, so they never appear in the merged result.
                            var byId = new Dictionary<string, JsonElement>();
                            foreach (var item in spilled.EnumerateArray())
                            {
                                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var itemId) && itemId.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(itemId.GetString()))
                                {
                                    byId[itemId.GetString()] = item.Clone();
                                }
                            }

                            // Each change replaces the whole snapshot item rather than merging
                            // fields, and when the same id appears twice in delta the later entry
                            // wins.
                            foreach (var change in delta.EnumerateArray())
                            {
                                if (change.ValueKind == JsonValueKind.Object && change.TryGetProperty("id", out var changeId) && changeId.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(changeId.GetString()))
                                {
                                    string changeKey = changeId.GetString();
                                    // Either deleted or _deleted counts, but only when it is the
                                    // JSON literal true; a string "true" or the number 1 keeps the
                                    // row.
                                    bool isDeleted = (change.TryGetProperty("deleted", out var deletedProp) && deletedProp.ValueKind == JsonValueKind.True)
                                        || (change.TryGetProperty("_deleted", out var underscoreDeletedProp) && underscoreDeletedProp.ValueKind == JsonValueKind.True);
                                    if (isDeleted)
                                    {
                                        byId.Remove(changeKey);
                                    }
                                    else
                                    {
                                        byId[changeKey] = change.Clone();
                                    }
                                }
                            }

                            // Returns a new array built from the surviving items; it has no tie to
                            // innerDoc or doc, which are disposed on return.
                            return JsonSerializer.SerializeToElement(byId.Values);
                        }

                        return spilled;
                    }
                }
            }

            // Unwrap the Lambda envelope `{ ok, result }` so callers see the real result instead of the wrapper.
            if (root.TryGetProperty("result", out var wrappedResult))
            {
                // Clone before `doc` is disposed at method exit so the returned element stays valid.
                return wrappedResult.Clone();
            }

            // Replies without a result property are returned whole, cloned so they outlive doc.
            return root.Clone();
        }

        /// <summary>
        /// Sends one record as a set operation with merge enabled and at carrying the record's own
        /// stamp. The reply is ignored and every failure, including invalid dataJson or network
        /// errors, is swallowed, so a failed push leaves no trace here.
        /// </summary>
        private async Task PushSingleDocToAwsAsync(string collection, string id, string dataJson, long updatedAt)
        {
            // Stamps of 1000 or less are not pushed at all; the method returns before any parsing
            // or network work.
            if (updatedAt <= 1000)
            {
                return;
            }

            try
            {
                using var parsed = JsonDocument.Parse(dataJson);
                var reqObj = new { op = "set", collection, id, data = parsed.RootElement.Clone(), options = new { merge = true, at = updatedAt } };
                await SendAwsDbRequestAsync(reqObj);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a delete for one id; like the push, the reply is ignored and any exception is
        /// swallowed.
        /// </summary>
        private async Task DeleteSingleDocOnAwsAsync(string collection, string id)
        {
            try
            {
                var delObj = new { op = "delete", collection, id };
                await SendAwsDbRequestAsync(delObj);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the push and pull cursor fields from the aws_cursor document in _sync_meta, the
        /// same key SaveAwsSyncCursors writes.
        /// </summary>
        private void LoadAwsSyncCursors()
        {
            // Loads only while both cursors are still zero, so once either is set in memory the
            // stored copy is not reread; WipeAllLocalDocs zeroing both makes the next call load
            // again.
            if (_lastAwsPushTimestamp > 0 || _lastAwsPullTimestamp > 0)
            {
                return;
            }

            try
            {
                var doc = GetDoc("_sync_meta", "aws_cursor");
                if (doc.HasValue)
                {
                    var envelope = doc.Value;
                    // GetBoolean throws if exists is not a boolean, which the catch below turns
                    // into leaving the cursors at zero.
                    if (envelope.TryGetProperty("exists", out var existsProp) && existsProp.GetBoolean() && envelope.TryGetProperty("data", out var dataProp))
                    {
                        if (dataProp.TryGetProperty("lastPushAt", out var pushProp) && pushProp.ValueKind == JsonValueKind.Number)
                        {
                            // TryGetInt64 writes straight into the field, so a number that does
                            // not fit in a long leaves that cursor at 0.
                            pushProp.TryGetInt64(out _lastAwsPushTimestamp);
                        }
                        if (dataProp.TryGetProperty("lastPullAt", out var pullProp) && pullProp.ValueKind == JsonValueKind.Number)
                        {
                            pullProp.TryGetInt64(out _lastAwsPullTimestamp);
                        }
                    }
                }
            }
            catch
            {
                // Fallback to 0 on first run or parse errors.
            }
        }

        /// <summary>
        /// Persists both cursors plus a write time through PutDoc under the key LoadAwsSyncCursors
        /// reads. Failures are swallowed, so the stored values can lag behind the in-memory ones.
        /// </summary>
        private void SaveAwsSyncCursors()
        {
            try
            {
                var cursorObj = new
                {
                    lastPushAt = _lastAwsPushTimestamp,
                    lastPullAt = _lastAwsPullTimestamp,
                    updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                string dataJson = JsonSerializer.Serialize(cursorObj);
                // The current time is also passed as the doc stamp, so each save carries a newer
                // updated_at than the previous one.
                PutDoc("_sync_meta", "aws_cursor", dataJson, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true);
            }
            catch { }
        }

        /// <summary>
        /// Clears cached docs and order tables in the active server backend and always in SQLite,
        /// after zeroing the three sync cursors in memory.
        /// </summary>
        public void WipeAllLocalDocs()
        {
            // Cursors are reset first, so they are zero even if every delete below fails.
            _lastAwsPushTimestamp = 0;
            _lastAwsPullTimestamp = 0;
            _lastSyncTimestamp = 0;

            if (_isPostgresActive)
            {
                try
                {
                    using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                    {
                        conn.Open();
                        // One batch truncates docs, then the two order tables together, restarting
                        // their identity sequences and cascading to tables that reference them.
                        using (var cmd = new NpgsqlCommand("TRUNCATE TABLE docs; TRUNCATE TABLE sales_order_items, sales_orders RESTART IDENTITY CASCADE;", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch
                {
                    // If the truncate batch fails for any reason, a second connection deletes only
                    // docs, leaving the order tables as they were.
                    try
                    {
                        using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                        {
                            conn.Open();
                            using (var cmd = new NpgsqlCommand("DELETE FROM docs;", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch { }
                }
            }
            else if (_isSqlServerActive)
            {
                try
                {
                    using (var conn = new SqlConnection(_config.BuildSqlServerConnectionString()))
                    {
                        conn.Open();
                        // Order items are deleted before orders, all three statements running in
                        // one batch.
                        using (var cmd = new SqlCommand("DELETE FROM docs; DELETE FROM sales_order_items; DELETE FROM sales_orders;", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch { }
            }

            // SQLite is wiped regardless of which server backend ran, clearing docs and its Orders
            // table.
            try
            {
                using (var conn = new SqliteConnection(_sqliteConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqliteCommand("DELETE FROM docs; DELETE FROM Orders;", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a batch of deduplicated remote docs into the local cache. Every row is a
        /// direct upsert in a single transaction. <paramref name="forceOverwrite"/> overwrites
        /// unconditionally; otherwise an incoming row only replaces a cached row whose
        /// <c>updated_at</c> is not newer.
        /// </summary>
        private void UpsertRemoteBatchLocally(string collection, List<(string Id, string DataJson, long UpdatedAt)> items, bool forceOverwrite)
        {
            // A null or empty batch returns before any connection is opened.
            if (items == null || items.Count == 0)
            {
                return;
            }

            // SQL Server uses the IF EXISTS UPDATE/INSERT form instead of ON CONFLICT, with the same
            // behavior: unconditional overwrite when forceOverwrite, else only when updated_at <= our value.
            if (_isPostgresActive)
            {
                // Any exception before Commit leaves the transaction uncommitted and disposing it
                // rolls back, so a batch lands in Postgres completely or not at all, and the catch
                // hides the failure.
                try
                {
                    using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                    {
                        conn.Open();
                        using (var txn = conn.BeginTransaction())
                        {
                            // In the conditional form the WHERE lets ties through: with a cached
                            // stamp of 2000, an incoming 2000 replaces the row, while an incoming
                            // 1500 leaves both the data and the stamp untouched.
                            using (var cmd = new NpgsqlCommand(forceOverwrite ? @"
                            INSERT INTO docs (collection, id, data, updated_at)
                            VALUES (@col, @id, @data, @stamp)
                            ON CONFLICT (collection, id)
                            DO UPDATE SET data = EXCLUDED.data, updated_at = EXCLUDED.updated_at;
                        " : @"
                            INSERT INTO docs (collection, id, data, updated_at)
                            VALUES (@col, @id, @data, @stamp)
                            ON CONFLICT (collection, id)
                            DO UPDATE SET data = EXCLUDED.data, updated_at = EXCLUDED.updated_at
                            WHERE docs.updated_at <= EXCLUDED.updated_at;
                        ", conn, txn))
                            {
                                // One command serves the whole batch and only parameter values
                                // change per row; collection is bound once because every item
                                // belongs to the same collection.
                                var colParam = cmd.Parameters.Add("@col", NpgsqlTypes.NpgsqlDbType.Varchar);
                                var idParam = cmd.Parameters.Add("@id", NpgsqlTypes.NpgsqlDbType.Varchar);
                                var dataParam = cmd.Parameters.Add("@data", NpgsqlTypes.NpgsqlDbType.Text);
                                var tsParam = cmd.Parameters.Add("@stamp", NpgsqlTypes.NpgsqlDbType.Bigint);

                                colParam.Value = collection;
                                foreach (var entry in items)
                                {
                                    idParam.Value = entry.Id;
                                    dataParam.Value = entry.DataJson;
                                    tsParam.Value = entry.UpdatedAt;
                                    cmd.ExecuteNonQuery();
                                }
                                txn.Commit();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else if (_isSqlServerActive)
            {
                try
                {
                    using (var conn = new SqlConnection(_config.BuildSqlServerConnectionString()))
                    {
                        conn.Open();
                        using (var txn = conn.BeginTransaction())
                        {
                            // When the row exists but is newer, the UPDATE matches nothing and the
                            // ELSE is not taken, so the cached row stays unchanged and no
                            // duplicate is inserted.
                            using (var cmd = new SqlCommand(forceOverwrite ? @"
                            IF EXISTS (SELECT 1 FROM docs WHERE collection = @col AND id = @id)
                                UPDATE docs SET data = @data, updated_at = @stamp WHERE collection = @col AND id = @id;
                            ELSE
                                INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp);
                        " : @"
                            IF EXISTS (SELECT 1 FROM docs WHERE collection = @col AND id = @id)
                                UPDATE docs SET data = @data, updated_at = @stamp WHERE collection = @col AND id = @id AND updated_at <= @stamp;
                            ELSE
                                INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp);
                        ", conn, txn))
                            {
                                var colParam = cmd.Parameters.Add("@col", SqlDbType.NVarChar, 100);
                                var idParam = cmd.Parameters.Add("@id", SqlDbType.NVarChar, 100);
                                // A size of -1 declares NVARCHAR(MAX), so long JSON documents are
                                // not cut to a fixed length.
                                var dataParam = cmd.Parameters.Add("@data", SqlDbType.NVarChar, -1);
                                var tsParam = cmd.Parameters.Add("@stamp", SqlDbType.BigInt);

                                colParam.Value = collection;
                                foreach (var entry in items)
                                {
                                    idParam.Value = entry.Id;
                                    dataParam.Value = entry.DataJson;
                                    tsParam.Value = entry.UpdatedAt;
                                    cmd.ExecuteNonQuery();
                                }
                                txn.Commit();
                            }
                        }
                    }
                }
                catch { }
            }

            // The SQLite copy is written after, and independently of, any server backend write, so
            // it receives every batch even when the server write failed.
            try
            {
                using (var conn = new SqliteConnection(_sqliteConnectionString))
                {
                    conn.Open();
                    using (var txn = conn.BeginTransaction())
                    {
                        using (var cmd = new SqliteCommand(forceOverwrite ? @"
                        INSERT INTO docs (collection, id, data, updated_at)
                        VALUES (@col, @id, @data, @stamp)
                        ON CONFLICT(collection, id)
                        DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at;
                    " : @"
                        INSERT INTO docs (collection, id, data, updated_at)
                        VALUES (@col, @id, @data, @stamp)
                        ON CONFLICT(collection, id)
                        DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at
                        WHERE docs.updated_at <= excluded.updated_at;
                    ", conn, txn))
                        {
                            var colParam = cmd.Parameters.Add("@col", SqliteType.Text);
                            var idParam = cmd.Parameters.Add("@id", SqliteType.Text);
                            var dataParam = cmd.Parameters.Add("@data", SqliteType.Text);
                            var tsParam = cmd.Parameters.Add("@stamp", SqliteType.Integer);

                            colParam.Value = collection;
                            foreach (var entry in items)
                            {
                                idParam.Value = entry.Id;
                                dataParam.Value = entry.DataJson;
                                tsParam.Value = entry.UpdatedAt;
                                cmd.ExecuteNonQuery();
                            }
                            // As with the server backends, nothing is committed if any row throws,
                            // and the outer catch hides the failure.
                            txn.Commit();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the local cache and pulls a fresh database snapshot from AWS.
        /// </summary>
        public Task<(bool success, int pushed, int pulled, string message)> ResetLocalAndPullFromAwsAsync(Action<string>? onProgress = null)
        {
            // Delegates entirely to SyncWithAwsLambdaAsync with all three flags set, passing the
            // progress callback through and returning its result tuple unchanged.
            return SyncWithAwsLambdaAsync(true, true, true, onProgress);
        }
    }
}
