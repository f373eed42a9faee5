/*
 * Stores JSON documents keyed by collection and id in a `docs` table. Writes go to PostgreSQL or
 * SQL Server when that flag is set, and always to the local SQLite database. Each server call is
 * tried twice with a short pause between tries, and a second failure in GetDoc, PutDoc or
 * DeleteDoc clears the active flag so later calls use SQLite only. Token allocation takes a server
 * lock scoped to one branch and runs AllocateTokenWithinLock with three data delegates bound to
 * the same transaction. It then commits and mirrors the counter into SQLite, falling back to a
 * process lock over a SQLite transaction when no server succeeds. Saves and deletes also refresh
 * voucher statistics or the cached branch code, and start a background cloud push or delete when
 * sync is on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// توزيع رقم الفاتورة بشكل ذري بين الأجهزة (قفل PG/MSSQL، وإلا قفل SQLite).
        /// </summary>
        private object AllocateNextTokenAtomic(JsonElement root)
        {
            // An empty branch or the wildcard "*" is treated as "b_main", so every device that
            // omits the branch competes for the same lock and counter.
            string requestedBranch = ReadJsonStr(root, "branch");
            string normBranch = string.IsNullOrEmpty(requestedBranch) || requestedBranch == "*" ? "b_main" : requestedBranch;
            // The mode is lowercased here, so the value passed on carries no casing differences
            // from the request.
            string reqMode = ReadJsonStr(root, "mode").ToLowerInvariant();
            string todayStr = ReadJsonStr(root, "today");
            // A longer value such as a full ISO timestamp is cut to its first ten characters, the
            // yyyy-MM-dd part. A missing or shorter value falls back to the local calendar date.
            if (string.IsNullOrEmpty(todayStr) || todayStr.Length < 10)
            {
                todayStr = DateTime.Now.ToString("yyyy-MM-dd");
            }
            else
                todayStr = todayStr.Substring(0, 10);

            // If todayStr does not parse as yyyy-MM-dd, localMidnight stays at today's local
            // midnight while todayStr keeps the unparsed text. The date string and the millisecond
            // window can then describe different days.
            DateTime localMidnight = DateTime.Today;
            if (DateTime.TryParseExact(todayStr, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var pd)) {
                localMidnight = DateTime.SpecifyKind(pd.Date, DateTimeKind.Local);
            }
            // Converts local midnight to Unix milliseconds using the machine's current UTC offset
            // for that date.
            long dayMidnightMs = new DateTimeOffset(localMidnight).ToUnixTimeMilliseconds();
            // A positive dayMidnightMs from the caller overrides the locally computed value. Zero,
            // a negative number or a missing field keeps the local midnight.
            long dayMidnightReq = ReadJsonLong(root, "dayMidnightMs");
            if (dayMidnightReq <= 0) {
                dayMidnightReq = dayMidnightMs;
            }
            // The day window must end after it starts. Otherwise it is set to exactly one day,
            // 86,400,000 ms (24 × 60 × 60 × 1000), so a midnight of 1,000 gives an end of
            // 86,401,000.
            long dayEndMs = ReadJsonLong(root, "dayEndMs");
            if (dayEndMs <= dayMidnightReq) {
                dayEndMs = dayMidnightReq + 86400000L;
            }
            // startAt and minFloor are read as given and handed unchanged to
            // AllocateTokenWithinLock on every path below.
            int reqStartAt = ReadJsonInt(root, "startAt");
            int minFloor = ReadJsonInt(root, "minFloor");

            // The lock key is built from the lowercased branch, so "B_Main" and "b_main" serialize
            // on the same lock on both server engines.
            string scopeKey = "zalrevo_token_lock:" + normBranch.ToLowerInvariant();

            // Only one server engine is used per call. PostgreSQL takes precedence when both flags
            // are set.
            if (_isPostgresActive)
            {
                // Two attempts with a 40 ms pause between them. Any exception, from connecting,
                // locking, allocating or committing, disposes the transaction uncommitted and
                // retries. After the second failure the loop ends without clearing
                // _isPostgresActive, and control falls through to the SQLite allocation below.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using (var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString()))
                        {
                            conn.Open();
                            using (var tx = conn.BeginTransaction())
                            {
                                // pg_advisory_xact_lock blocks until no other transaction holds
                                // the same pair of keys. The second key is hashtext of the branch
                                // scope key. The lock is released automatically when this
                                // transaction commits or rolls back, so it covers every read and
                                // write made through the delegates.
                                using (var sc = new NpgsqlCommand("SELECT pg_advisory_xact_lock(20261128, hashtext(@lk))", conn, tx))
                                {
                                    sc.Parameters.AddWithValue("@lk", scopeKey);
                                    _ = sc.ExecuteNonQuery();
                                }

                                // The three delegates give AllocateTokenWithinLock a list reader,
                                // a single-document getter and an upsert writer, all on this
                                // connection and transaction. Every read it makes therefore sees a
                                // state no other device can change until commit. It returns the
                                // token, its scope key, the counter session, the counter JSON and
                                // the stamp used.
                                var (newToken, tokenScopeKey, counterSession, counterJson, stampMs) = AllocateTokenWithinLock(
                                    (col, since) =>
                                    {
                                        // List reader: for "sessions" it returns every row
                                        // regardless of `since`. For any other collection it
                                        // returns only rows with updated_at at or after `since`.
                                        var L = new List<string>();
                                        using (var rc = new NpgsqlCommand(
                                                    col == "sessions"
                                                        ? "SELECT id, data FROM docs WHERE collection = @col"
                                                        : "SELECT data FROM docs WHERE collection = @col AND updated_at >= @since",
                                                    conn,
                                                    tx))
                                        {
                                            rc.Parameters.AddWithValue("@col", col);
                                            // The @since parameter is added only for the query
                                            // text that references it. The sessions query has no
                                            // such placeholder.
                                            if (col != "sessions")
                                                rc.Parameters.AddWithValue("@since", since);
                                            using (var r = rc.ExecuteReader())
                                            {
                                                while (r.Read())
                                                {
                                                    if (col == "sessions")
                                                    {
                                                        // Session rows contribute their id column so that
                                                        // documents stored without an id field still
                                                        // identify their session to the allocator.
                                                        var id = r.GetString(0);
                                                        var jd = r.GetString(1);
                                                        L.Add(InjectIdIfMissing(jd, id));
                                                    }
                                                    else
                                                        L.Add(r.GetString(0));
                                                }
                                                return L;
                                            }
                                        }
                                    },
                                    (col, docId) =>
                                    {
                                        // Returns null when no row matches. ExecuteScalar yields
                                        // null for no row, and the `as string` cast also turns a
                                        // database null into null.
                                        using (var gc = new NpgsqlCommand("SELECT data FROM docs WHERE collection = @col AND id = @id", conn, tx))
                                        {
                                            gc.Parameters.AddWithValue("@col", col);
                                            gc.Parameters.AddWithValue("@id", docId);
                                            return gc.ExecuteScalar() as string;
                                        }
                                    },
                                    (col, docId, json, stamp) =>
                                    {
                                        // Upsert keyed on (collection, id): a new row is inserted,
                                        // and an existing row has both its data and its updated_at
                                        // replaced.
                                        using (var ic = new NpgsqlCommand(
                                            @"
                                    INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp)
                                    ON CONFLICT (collection, id) DO UPDATE SET data = EXCLUDED.data, updated_at = EXCLUDED.updated_at;",
                                            conn,
                                            tx))
                                        {
                                            ic.Parameters.AddWithValue("@col", col);
                                            ic.Parameters.AddWithValue("@id", docId);
                                            ic.Parameters.AddWithValue("@data", json);
                                            ic.Parameters.AddWithValue("@stamp", stamp);
                                            _ = ic.ExecuteNonQuery();
                                        }
                                    },
                                    normBranch,
                                    reqMode,
                                    todayStr,
                                    dayMidnightReq,
                                    dayEndMs,
                                    reqStartAt,
                                    minFloor);

                                // Commit makes the counter write durable and releases the advisory
                                // lock. The SQLite mirror runs after commit and outside the lock,
                                // and its failures are swallowed, so it cannot undo a token
                                // already handed out.
                                tx.Commit();
                                MirrorTokenCounterToSqlite(tokenScopeKey, counterJson, stampMs);
                                // Result shape shared by all three engine paths: token, scopeKey
                                // and counterSession.
                                return new { token = newToken, scopeKey = tokenScopeKey, counterSession };
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (attempt != 2)
                            System.Threading.Thread.Sleep(40);
                    }
                }
            }
            else if (_isSqlServerActive)
            {
                // Same two-attempt pattern as PostgreSQL, with a 40 ms pause. Two failures fall
                // through to SQLite without clearing _isSqlServerActive.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using (var conn = new SqlConnection(_config.BuildSqlServerConnectionString()))
                        {
                            conn.Open();
                            using (var tx = conn.BeginTransaction())
                            {
                                // sp_getapplock with LockOwner 'Transaction' holds an exclusive
                                // application lock on the scope key until this transaction ends.
                                // Its wait is bounded at 5000 ms; a timeout or refusal comes back
                                // as a negative return code, which throws so no token is allocated
                                // without the lock.
                                using (var scm = new SqlCommand(
                                    "DECLARE @rc int; EXEC @rc = sp_getapplock @Resource = @lk, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 5000; SELECT @rc;",
                                    conn,
                                    tx))
                                {
                                    scm.Parameters.AddWithValue("@lk", scopeKey);
                                    if (Convert.ToInt32(scm.ExecuteScalar()) < 0)
                                        throw new TimeoutException("sp_getapplock did not grant the token lock.");
                                }

                                // Same delegate contract as the PostgreSQL branch, with every
                                // command bound to this SqlConnection and transaction.
                                var (newToken, tokenScopeKey, counterSession, counterJson, stampMs) = AllocateTokenWithinLock(
                                    (col, since) =>
                                    {
                                        var L = new List<string>();
                                        using (var rq = new SqlCommand(
                                                    col == "sessions"
                                                        ? "SELECT id, data FROM docs WHERE collection = @col"
                                                        : "SELECT data FROM docs WHERE collection = @col AND updated_at >= @since",
                                                    conn,
                                                    tx))
                                        {
                                            rq.Parameters.AddWithValue("@col", col);
                                            if (col != "sessions")
                                                rq.Parameters.AddWithValue("@since", since);
                                            using (var r = rq.ExecuteReader())
                                            {
                                                while (r.Read())
                                                {
                                                    if (col == "sessions")
                                                    {
                                                        var id = r.GetString(0);
                                                        var jd = r.GetString(1);
                                                        L.Add(InjectIdIfMissing(jd, id));
                                                    }
                                                    else
                                                        L.Add(r.GetString(0));
                                                }
                                                return L;
                                            }
                                        }
                                    },
                                    (col, docId) =>
                                    {
                                        // Returns null when no row matches, the same as the
                                        // PostgreSQL getter.
                                        using (var gq = new SqlCommand("SELECT data FROM docs WHERE collection = @col AND id = @id", conn, tx))
                                        {
                                            gq.Parameters.AddWithValue("@col", col);
                                            gq.Parameters.AddWithValue("@id", docId);
                                            return gq.ExecuteScalar() as string;
                                        }
                                    },
                                    (col, docId, json, stamp) =>
                                    {
                                        // MERGE acts as an upsert on (collection, id): matched
                                        // rows get new data and a new stamp, and unmatched ones
                                        // are inserted.
                                        using (var sq = new SqlCommand(
                                            @"
                                    MERGE docs AS target
                                    USING (SELECT @col AS collection, @id AS id) AS src
                                    ON (target.collection = src.collection AND target.id = src.id)
                                    WHEN MATCHED THEN UPDATE SET data = @data, updated_at = @stamp
                                    WHEN NOT MATCHED THEN INSERT (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp);",
                                            conn,
                                            tx))
                                        {
                                            sq.Parameters.AddWithValue("@col", col);
                                            sq.Parameters.AddWithValue("@id", docId);
                                            sq.Parameters.AddWithValue("@data", json);
                                            sq.Parameters.AddWithValue("@stamp", stamp);
                                            _ = sq.ExecuteNonQuery();
                                        }
                                    },
                                    normBranch,
                                    reqMode,
                                    todayStr,
                                    dayMidnightReq,
                                    dayEndMs,
                                    reqStartAt,
                                    minFloor);

                                // Committing releases the application lock. The counter is then
                                // copied into SQLite outside the transaction, as in the PostgreSQL
                                // path.
                                tx.Commit();
                                MirrorTokenCounterToSqlite(tokenScopeKey, counterJson, stampMs);
                                return new { token = newToken, scopeKey = tokenScopeKey, counterSession };
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (attempt != 2)
                            System.Threading.Thread.Sleep(40);
                    }
                }
            }

            // ---- SQLite: قفل على مستوى العملية + قراءة السندات والعداد ضمن تأمين الكتابة ----
            lock (_sqliteTokenLock)
            {
                // Reached when no server is active or both server attempts failed.
                // _sqliteTokenLock serializes allocations only among threads of this process.
                using var sconn = new SqliteConnection(_sqliteConnectionString);
                sconn.Open();
                // The SQLite transaction keeps the allocator's reads and its counter write atomic
                // on the local file.
                using var stx = sconn.BeginTransaction();
                // The counter JSON and stamp are discarded here because the counter was written
                // straight into SQLite, so no mirror step is needed.
                var (newToken, tokenScopeKey, session, _, _) = AllocateTokenWithinLock(
                    (col, since) =>
                    {
                        var L = new List<string>();
                        // Same query split as the server readers: all sessions, or only rows
                        // changed since `since` for other collections.
                        using (var sc = new SqliteCommand(
                                   col == "sessions"
                                       ? "SELECT id, data FROM docs WHERE collection = @col"
                                       : "SELECT data FROM docs WHERE collection = @col AND updated_at >= @since",
                                   sconn,
                                   stx))
                        {
                            sc.Parameters.AddWithValue("@col", col);
                            if (col != "sessions")
                                sc.Parameters.AddWithValue("@since", since);
                            using (var r = sc.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    if (col == "sessions")
                                    {
                                        var id = r.GetString(0);
                                        var jd = r.GetString(1);
                                        L.Add(InjectIdIfMissing(jd, id));
                                    }
                                    else
                                        L.Add(r.GetString(0));
                                }
                                return L;
                            }
                        }
                    },
                    (col, docId) =>
                    {
                        // Returns null when the document is absent.
                        using (var gc = new SqliteCommand("SELECT data FROM docs WHERE collection = @col AND id = @id", sconn, stx))
                        {
                            gc.Parameters.AddWithValue("@col", col);
                            gc.Parameters.AddWithValue("@id", docId);
                            return gc.ExecuteScalar() as string;
                        }
                    },
                    (col, docId, json, stamp) =>
                    {
                        // SQLite upsert uses the `excluded` pseudo-table to take the new data and
                        // stamp on conflict.
                        using (var ic = new SqliteCommand(
                            @"
                            INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp)
                            ON CONFLICT(collection, id) DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at;",
                            sconn,
                            stx))
                        {
                            ic.Parameters.AddWithValue("@col", col);
                            ic.Parameters.AddWithValue("@id", docId);
                            ic.Parameters.AddWithValue("@data", json);
                            ic.Parameters.AddWithValue("@stamp", stamp);
                            _ = ic.ExecuteNonQuery();
                        }
                    },
                    normBranch,
                    reqMode,
                    todayStr,
                    dayMidnightReq,
                    dayEndMs,
                    reqStartAt,
                    minFloor);

                // Commit, then return the same anonymous shape the server paths return.
                stx.Commit();
                return new { token = newToken, scopeKey = tokenScopeKey, counterSession = session };
            }
        }

        /// <summary>
        /// Works out the next queue token inside the caller's lock and transaction, reading and
        /// writing only through the three delegates. The scope is the branch's open counter session
        /// when mode is "session" or "counter" and one is open, otherwise the branch and day. The
        /// token is one above the highest of the scope's counter (token_counters under the scope
        /// key) and every voucher token of the branch issued since the scope began, and never below
        /// startAt or minFloor. The new counter is written back under the scope key.
        /// </summary>
        private (int token, string scopeKey, string? counterSession, string counterJson, long stampMs) AllocateTokenWithinLock(
            Func<string, long, List<string>> listDocs,
            Func<string, string, string?> getDoc,
            Action<string, string, string, long> putDoc,
            string branch, string mode, string today, long dayMidnightMs, long dayEndMs, int startAt, int minFloor)
        {
            string? session = null;
            long since = dayMidnightMs, until = dayEndMs, openedAt = 0;
            if (mode == "session" || mode == "counter")
            {
                foreach (var sJson in listDocs("sessions", 0))
                {
                    using var sd = JsonDocument.Parse(sJson);
                    var s = sd.RootElement;
                    if (s.ValueKind != JsonValueKind.Object) continue;
                    string sessionBranch = ReadJsonStr(s, "branch");
                    if (sessionBranch == "") sessionBranch = ReadJsonStr(s, "branchId");
                    if (ReadJsonStr(s, "status").Equals("closed", StringComparison.OrdinalIgnoreCase) || ReadJsonLong(s, "closedAt") > 0 || !BranchMatchesForToken(sessionBranch, branch)) continue;
                    long at = ReadJsonLong(s, "openedAt");
                    if (session == null || at > openedAt) { session = ReadJsonStr(s, "id"); openedAt = at; }
                }
                if (session != null) { since = openedAt; until = long.MaxValue; }
            }
            string scopeKey = "token:" + branch.ToLowerInvariant() + (session != null ? ":session:" + session : ":" + today);

            int last = 0;
            string? counter = getDoc("token_counters", scopeKey);
            if (!string.IsNullOrEmpty(counter))
            {
                using var cd = JsonDocument.Parse(counter);
                last = ReadJsonInt(cd.RootElement, "last");
            }
            foreach (var vJson in listDocs("vouchers", since))
            {
                using var vd = JsonDocument.Parse(vJson);
                var v = vd.RootElement;
                if (v.ValueKind != JsonValueKind.Object) continue;
                string voucherBranch = ReadJsonStr(v, "branch");
                if (voucherBranch == "") voucherBranch = ReadJsonStr(v, "branchId");
                long vAt = ReadJsonLong(v, "createdAt");
                string vSession = ReadJsonStr(v, "sessionId");
                if (!BranchMatchesForToken(voucherBranch, branch) || (vAt > 0 && (vAt < since || vAt >= until))) continue;
                if (session != null && vSession != "" && vSession != session) continue;
                last = Math.Max(last, ReadJsonInt(v, "token"));
            }

            int token = Math.Max(last + 1, Math.Max(startAt, minFloor));
            long stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string counterJson = JsonSerializer.Serialize(new { id = scopeKey, branch, day = today, session, last = token, updatedAt = stamp });
            putDoc("token_counters", scopeKey, counterJson, stamp);
            return (token, scopeKey, session, counterJson, stamp);
        }

        /// <summary>
        /// Makes sure a JSON object carries an id. Blank input becomes an object holding only the
        /// id. An object without an id, or with a blank id, gets docId added. For example,
        /// {"name":"x"} with id "s1" becomes {"name":"x","id":"s1"}.
        /// </summary>
        private static string InjectIdIfMissing(string json, string docId)
        {
            if (string.IsNullOrWhiteSpace(json))
                return JsonSerializer.Serialize(new { id = docId });
            try
            {
                // Arrays, scalars and malformed JSON are not objects or throw while parsing. Both
                // cases end at the final return with the original text unchanged.
                if (JsonNode.Parse(json) is JsonObject jo)
                {
                    if (!jo.ContainsKey("id") || string.IsNullOrWhiteSpace(jo["id"]?.ToString()))
                        jo["id"] = docId;
                    return jo.ToJsonString();
                }
            }
            catch { }

            return json;
        }

        /// <summary>
        /// Copies a server-allocated counter into the local token_counters collection under the
        /// same scope key, so the SQLite copy follows the last server allocation made on this
        /// device.
        /// </summary>
        private void MirrorTokenCounterToSqlite(string scopeKey, string? counterJson, long stampNow)
        {
            try
            {
                using var sconn = new SqliteConnection(_sqliteConnectionString);
                sconn.Open();
                using var c = new SqliteCommand(
                    @"
                    INSERT INTO docs (collection, id, data, updated_at) VALUES ('token_counters', @id, @data, @stamp)
                    ON CONFLICT(collection, id) DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at;",
                    sconn);
                c.Parameters.AddWithValue("@id", scopeKey);
                c.Parameters.AddWithValue("@data", counterJson);
                c.Parameters.AddWithValue("@stamp", stampNow);
                _ = c.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Returns a JSON element shaped {id, exists, data, updatedAt}. A missing document comes
        /// back with exists false, data null and updatedAt 0, not as a null result.
        /// </summary>
        public JsonElement? GetDoc(string collection, string id)
        {
            if (_isPostgresActive)
            {
                // Two attempts with a 50 ms pause. The second failure turns PostgreSQL off for
                // this service, and the read continues against SQLite. A query that succeeds but
                // finds no row returns exists=false without consulting SQLite.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString());
                        conn.Open();
                        using var cmd = new NpgsqlCommand("SELECT data, updated_at FROM docs WHERE collection = @col AND id = @id", conn);
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@id", id);
                        using var reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            string doc = reader.GetString(0);
                            var updatedAt = reader.GetInt64(1);
                            // Clone copies the root element out of the JsonDocument, because the
                            // document's buffers are released when jdoc is disposed at the end of
                            // this scope.
                            using var jdoc = JsonDocument.Parse(doc);
                            return JsonSerializer.SerializeToElement(new { id, exists = true, data = jdoc.RootElement.Clone(), updatedAt });
                        }
                        return JsonSerializer.SerializeToElement(new { id, exists = false, data = (object?)null, updatedAt = 0L });
                    }
                    catch (Exception)
                    {
                        if (attempt == 2)
                        {
                            _isPostgresActive = false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
            }
            else if (_isSqlServerActive)
            {
                // SQL Server read, with the same retry count, pause and deactivation on the second
                // failure.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var conn = new SqlConnection(_config.BuildSqlServerConnectionString());
                        conn.Open();
                        using var cmd = new SqlCommand("SELECT data, updated_at FROM docs WHERE collection = @col AND id = @id", conn);
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@id", id);
                        using var reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            string doc = reader.GetString(0);
                            var updatedAt = reader.GetInt64(1);
                            using var jdoc = JsonDocument.Parse(doc);
                            return JsonSerializer.SerializeToElement(new { id, exists = true, data = jdoc.RootElement.Clone(), updatedAt });
                        }
                        return JsonSerializer.SerializeToElement(new { id, exists = false, data = (object?)null, updatedAt = 0L });
                    }
                    catch (Exception)
                    {
                        if (attempt == 2)
                        {
                            _isSqlServerActive = false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
            }
            // Local SQLite read, used when no server is active or the server attempts failed. It
            // has no try/catch, so errors here reach the caller.
            using var connSqlite = new SqliteConnection(_sqliteConnectionString);
            connSqlite.Open();
            using var cmdSqlite = new SqliteCommand("SELECT data, updated_at FROM docs WHERE collection = @col AND id = @id", connSqlite);
            cmdSqlite.Parameters.AddWithValue("@col", collection);
            cmdSqlite.Parameters.AddWithValue("@id", id);
            using var readerSqlite = cmdSqlite.ExecuteReader();
            if (readerSqlite.Read())
            {
                string doc = readerSqlite.GetString(0);
                var updatedAt = readerSqlite.GetInt64(1);
                using var jdoc = JsonDocument.Parse(doc);
                return JsonSerializer.SerializeToElement(new { id, exists = true, data = jdoc.RootElement.Clone(), updatedAt });
            }
            return JsonSerializer.SerializeToElement(new { id, exists = false, data = (object?)null, updatedAt = 0L });
        }

        /// <summary>
        /// Upserts one document with the caller's updatedAt stamp. The server write, if any, comes
        /// first, then the SQLite write, then the collection-specific cache work and the optional
        /// cloud push. No stamp means now; syncOnline false means no cloud push; throwOnError
        /// (the default) rethrows the SQLite failure when no server took the write either, so the
        /// caller learns that the document was saved nowhere.
        /// </summary>
        public void PutDoc(string collection, string id, string dataJson, long updatedAt = 0, bool skipAwsPush = false, bool syncOnline = true, bool throwOnError = true)
        {
            if (updatedAt <= 0) updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool serverWriteSucceeded = false;
            if (_isPostgresActive)
            {
                // Two attempts with a 50 ms pause. The second failure sets _isPostgresActive to
                // false, so later calls skip the server. The SQLite write below still runs either
                // way.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString());
                        conn.Open();
                        // Upsert keyed on (collection, id): both data and updated_at are
                        // overwritten with the values passed in, without comparing stamps.
                        using var cmd = new NpgsqlCommand(@"
                            INSERT INTO docs (collection, id, data, updated_at) 
                            VALUES (@col, @id, @data, @stamp)
                            ON CONFLICT (collection, id) 
                            DO UPDATE SET data = EXCLUDED.data, updated_at = EXCLUDED.updated_at;
                        ", conn);
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.Parameters.AddWithValue("@data", dataJson);
                        cmd.Parameters.AddWithValue("@stamp", updatedAt);
                        cmd.ExecuteNonQuery();
                        serverWriteSucceeded = true;
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt == 2)
                        {
                            _isPostgresActive = false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
            }
            else if (_isSqlServerActive)
            {
                // SQL Server write, with the same retry and deactivation rules as the PostgreSQL
                // branch.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var conn = new SqlConnection(_config.BuildSqlServerConnectionString());
                        conn.Open();
                        // Checks for the row first, then updates it or inserts a new one, so the
                        // result is the same as an upsert on (collection, id).
                        using var cmd = new SqlCommand(@"
                            IF EXISTS (SELECT 1 FROM docs WHERE collection = @col AND id = @id)
                            BEGIN
                                UPDATE docs SET data = @data, updated_at = @stamp WHERE collection = @col AND id = @id;
                            END
                            ELSE
                            BEGIN
                                INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp);
                            END
                        ", conn);
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.Parameters.AddWithValue("@data", dataJson);
                        cmd.Parameters.AddWithValue("@stamp", updatedAt);
                        cmd.ExecuteNonQuery();
                        serverWriteSucceeded = true;
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt == 2)
                        {
                            _isSqlServerActive = false;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
            }

            // Always keep SQLite updated as a primary backup/offline data store
            try
            {
                // SQLite is written whether or not a server write happened or succeeded. A failure
                // here is swallowed unless throwOnError is set and no server took the write.
                using var connSqlite = new SqliteConnection(_sqliteConnectionString);
                connSqlite.Open();
                using var cmdSqlite = new SqliteCommand(@"
                    INSERT INTO docs (collection, id, data, updated_at) VALUES (@col, @id, @data, @stamp)
                    ON CONFLICT(collection, id) DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at;
                ", connSqlite);
                cmdSqlite.Parameters.AddWithValue("@col", collection);
                cmdSqlite.Parameters.AddWithValue("@id", id);
                cmdSqlite.Parameters.AddWithValue("@data", dataJson);
                cmdSqlite.Parameters.AddWithValue("@stamp", updatedAt);
                cmdSqlite.ExecuteNonQuery();
            }
            catch (Exception) { if (throwOnError && !serverWriteSucceeded) throw; }

            // تحديث عدّاد عدد الاستخدامات per-coupon عند حفظ سند جديد
            if (collection == "vouchers")
            {
                // Voucher saves update per-voucher statistics from the saved JSON.
                UpdateVoucherStatsOnPut(id, dataJson);
            }
            else if (collection == "branches")
            {
                // تم تعديل بيانات فرع -> إبطال الكاش ليُعاد حساب رمز الفرع
                lock (_statsCacheLock)
                {
                    // Clearing the cached branch code under _statsCacheLock forces the next reader
                    // to rebuild it from the changed branch data.
                    _cachedBranchCode = null;
                }
            }

            // Push to AWS if AWS Sync is enabled and it's not an internal meta document
            if (!skipAwsPush && syncOnline && _config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl) && collection != "_sync_meta")
            {
                // Runs on the thread pool without waiting. The push is skipped when the caller
                // passes skipAwsPush or syncOnline false, when sync is off or has no URL, and always for the
                // _sync_meta collection. Exceptions from the task are not observed here.
                _ = Task.Run(() => PushSingleDocToAwsAsync(collection, id, dataJson, updatedAt));
            }
        }

        // حذف وثيقة نهائياً: من SQLite محلياً ومن Postgres/SQL Server (إن كان مفعّلاً)
        // ومن السحابة (إذا كانت المزامنة السحابية فعّالة).
        public void DeleteDoc(string collection, string id, bool skipAwsPush = false)
        {
            // The voucher statistics cache is reset before the row is removed, so later reads
            // recompute the statistics without the deleted voucher.
            if (collection == "vouchers")
            {
                ResetVoucherStatsCache();
            }

            if (_isPostgresActive)
            {
                // Two attempts with a 50 ms pause. The second failure turns PostgreSQL off, but
                // the local delete below still runs.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var conn = new NpgsqlConnection(_config.BuildPostgresConnectionString());
                        conn.Open();
                        using var cmd = new NpgsqlCommand("DELETE FROM docs WHERE collection = @col AND id = @id", conn);
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt == 2) _isPostgresActive = false; else System.Threading.Thread.Sleep(50);
                    }
                }
            }
            else if (_isSqlServerActive)
            {
                // SQL Server delete, with the same retry and deactivation rules.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var conn = new SqlConnection(_config.BuildSqlServerConnectionString());
                        conn.Open();
                        using var cmd = new SqlCommand("DELETE FROM docs WHERE collection = @col AND id = @id", conn);
                        cmd.Parameters.AddWithValue("@col", collection);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt == 2) _isSqlServerActive = false; else System.Threading.Thread.Sleep(50);
                    }
                }
            }

            // The local copy is always deleted, whatever happened on the server. Errors are
            // swallowed while a server took the delete (a failed server has cleared its flag
            // above); otherwise they reach the caller. Deleting a missing row affects nothing.
            try
            {
                using var connSqlite = new SqliteConnection(_sqliteConnectionString);
                connSqlite.Open();
                using var cmdSqlite = new SqliteCommand("DELETE FROM docs WHERE collection = @col AND id = @id", connSqlite);
                cmdSqlite.Parameters.AddWithValue("@col", collection);
                cmdSqlite.Parameters.AddWithValue("@id", id);
                cmdSqlite.ExecuteNonQuery();
            }
            catch { if (!_isPostgresActive && !_isSqlServerActive) throw; }

            // حذف سحابي مباشر عبر `DeleteSingleDocOnAwsAsync` كـ fire-and-forget.
            if (!skipAwsPush && _config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl) && collection != "_sync_meta")
            {
                // Cloud deletion follows the same conditions as the push in PutDoc and runs in the
                // background without waiting for it to finish.
                _ = Task.Run(() => DeleteSingleDocOnAwsAsync(collection, id));
            }
        }
    }
}
