/*
 * Implements admin PIN recovery, a backed-up local reset, login and a JSON command dispatcher over
 * named document collections. ExecuteOp parses a request, picks the action from "op" (or "verb"),
 * calls the matching document routine and wraps its output as {"result":…}, or as
 * {"error":{"message":…}} when an exception is thrown. Authenticate checks either a PIN or a
 * username/password and hands back a fresh session token with the user record. The static helpers
 * at the end read loosely typed JSON fields and compare branch codes for token allocation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Password recovery: sets a new admin PIN and keeps the existing password unless it is missing.
        /// </summary>
        public object ResetAdminPin(string newPin = "1234", string newPassword = "admin")
        {
            // Unix-millisecond timestamp recorded as the write time of the updated admin document.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Blank or whitespace input falls back to the default; other input is trimmed, so "
            // 5678 " becomes "5678".
            var pin = string.IsNullOrWhiteSpace(newPin) ? "1234" : newPin.Trim();
            var pw = string.IsNullOrWhiteSpace(newPassword) ? "admin" : newPassword.Trim();
            // A null spec is passed, and each returned row is read as an object with a string "id"
            // and an object "data".
            var usersRes = QueryDocs("users", null);
            string uid = "admin";
            JsonObject user = null;
            // If the query yields no array, nothing matches and the default admin record below is
            // created.
            if (usersRes.HasValue && usersRes.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in usersRes.Value.EnumerateArray())
                {
                    // Rows whose "data" is missing or not an object are skipped entirely.
                    if (!row.TryGetProperty("data", out var jdata) || jdata.ValueKind != JsonValueKind.Object) continue;
                    var rId = row.TryGetProperty("id", out var jid) && jid.ValueKind == JsonValueKind.String ? jid.GetString() ?? "" : "";
                    var rName = jdata.TryGetProperty("name", out var jn) && jn.ValueKind == JsonValueKind.String ? jn.GetString() ?? "" : "";
                    var rRole = jdata.TryGetProperty("role", out var jr) && jr.ValueKind == JsonValueKind.String ? jr.GetString() ?? "" : "";
                    // A row is a candidate when its id, name or role equals "admin", ignoring
                    // case.
                    if (!string.Equals(rId, "admin", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(rName, "admin", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(rRole, "admin", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A candidate without a string id is written back under "admin".
                    uid = string.IsNullOrEmpty(rId) ? "admin" : rId;
                    user = JsonNode.Parse(jdata.GetRawText()) as JsonObject;
                    // An id or name match ends the scan, but a role-only match keeps looking, so
                    // [{id:"u1",role:"admin"}, {id:"u2",name:"Admin"}] selects u2; with only role
                    // matches, the last one wins.
                    if (string.Equals(rId, "admin", StringComparison.OrdinalIgnoreCase))
                        break;
                    if (string.Equals(rName, "admin", StringComparison.OrdinalIgnoreCase))
                        break;
                }
            }
            // No candidate found: build a fresh admin record that is saved under the id "admin".
            if (user == null)
            {
                user = new JsonObject
                {
                    ["id"] = "admin",
                    ["name"] = "Administrator",
                    ["email"] = "admin",
                    ["role"] = "admin",
                    ["active"] = true,
                    ["branches"] = new JsonArray("b_main")
                };
            }
            // These assignments overwrite whatever the stored record held, so the chosen user
            // always leaves as an active admin with the new PIN and an empty posOnly value.
            user["id"] = uid;
            user["role"] = "admin";
            user["active"] = true;
            user["pin"] = pin;
            user["pinPlain"] = pin;
            user["hasPin"] = true;
            user["posOnly"] = "";
            // The stored password survives unless it is absent or blank, so newPassword only takes
            // effect in that case.
            if (!user.ContainsKey("password") || string.IsNullOrWhiteSpace(user["password"]?.ToString()))
            {
                user["password"] = pw;
            }
            var json = user.ToJsonString();
            // The whole record is written back under uid, replacing the stored document with the
            // merged JSON.
            PutDoc("users", uid, json, now, !_config.AwsSyncEnabled);
            // The caller receives the new PIN in plain text, plus name and email, each falling
            // back to "admin".
            return new
            {
                ok = true,
                id = uid,
                name = user["name"]?.ToString() ?? "admin",
                email = user["email"]?.ToString() ?? "admin",
                pin
            };
        }

        /// <summary>
        /// Backs up existing data, wipes all local documents and seeds the initial data again.
        /// </summary>
        public void ResetToCleanLocalDatabase()
        {
            // Keep a copy before wiping so "Reset" never leaves the operator with zero evidence.
            try
            {
                // A backup is written only when at least one collection exists; the file name
                // carries local time to the second.
                if (ListCollections().Count > 0)
                {
                    var autoBackup = Path.Combine(
                        GetBackupDirectory(),
                        $"fenrodex-pre-reset-{DateTime.Now:yyyy-MM-dd_HHmmss}.json");
                    CreateBackupFile(autoBackup);
                }
            }
            catch
            {
                // If backup fails, continue with reset.
            }

            // Wiping must come before seeding, otherwise the freshly seeded data would be erased.
            WipeAllLocalDocs();
            SeedInitialData();
        }

        /// <summary>Remove local SQLite rows.</summary>
        public void ClearLocalSqliteCache()
        {
            try
            {
                // Both tables are emptied by one command on a new connection; any error is
                // swallowed, so callers get no sign of failure.
                using var conn = new SqliteConnection(_sqliteConnectionString);
                conn.Open();
                using var cmd = new SqliteCommand("DELETE FROM docs; DELETE FROM Orders;", conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns an anonymous {session, user} object on success and null on any failure,
        /// including malformed JSON or a non-string field, because every exception is caught; the
        /// token is only created here, not recorded.
        /// </summary>
        public object Authenticate(string loginJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(loginJson);
                var r = doc.RootElement;
                // When a "pin" property is present, only the PIN path is tried and
                // username/password fields are ignored.
                if (r.TryGetProperty("pin", out var pinProp))
                {
                    var pin = pinProp.GetString() ?? "";
                    var user = GetUserByPin(pin);
                    if (user != null)
                    {
                        // Token is "sess_" followed by 32 hex digits from a new GUID.
                        var token = "sess_" + Guid.NewGuid().ToString("N");
                        return new { session = token, user = user.Value };
                    }
                    return null;
                }

                // "username" wins over "email" whenever it exists, even if its value is null,
                // which then ends in an empty name and a null result.
                string u = r.TryGetProperty("username", out var un) ? un.GetString() : (r.TryGetProperty("email", out var em) ? em.GetString() : "");
                if (u == null) u = "";
                string p = r.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";

                if (string.IsNullOrEmpty(u)) return null;

                var maybeUser = GetUser(u);
                if (maybeUser != null)
                {
                    var uElement = maybeUser.Value;
                    if (VerifyUserPassword(uElement, p))
                    {
                        var token = "sess_" + Guid.NewGuid().ToString("N");
                        return new { session = token, user = uElement };
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the synchronous dispatcher on the thread pool, so callers receive the same JSON
        /// text without blocking.
        /// </summary>
        public Task<string> ExecuteOpAsync(string opJson)
        {
            return Task.Run(() => ExecuteOp(opJson));
        }

        /// <summary>
        /// Every path returns JSON text; an unrecognised op returns {"result":{"ok":true}} without
        /// doing anything.
        /// </summary>
        public string ExecuteOp(string opJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(opJson);
                var root = doc.RootElement;

                // A missing op and verb leaves "", which falls to the default branch; a non-string
                // value throws and comes back as an error.
                string op = root.TryGetProperty("op", out var opProp) ? opProp.GetString() : (root.TryGetProperty("verb", out var vProp) ? vProp.GetString() : "");
                if (op == null) op = "";
                string collection = root.TryGetProperty("collection", out var colProp) ? (colProp.GetString() ?? "") : "";
                string id = root.TryGetProperty("id", out var idProp) ? (idProp.GetString() ?? "") : "";

                switch (op)
                {
                    case "get":
                        return JsonSerializer.Serialize(new { result = GetDoc(collection, id) });

                    case "add":
                        // A missing id is generated as "doc_<ms>_<6 hex chars>" and returned so
                        // the caller learns it.
                        if (string.IsNullOrEmpty(id))
                        {
                            id = "doc_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                        }
                        // Without a "data" property an empty object is stored.
                        var dataStr = root.TryGetProperty("data", out var dProp) ? dProp.GetRawText() : "{}";
                        PutDoc(collection, id, dataStr, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false);
                        return JsonSerializer.Serialize(new { result = new { id = id } });

                    case "set":
                        var setStr = root.TryGetProperty("data", out var sDataProp) ? sDataProp.GetRawText() : "{}";
                        // Merging happens only when options.merge is literally true; a non-boolean
                        // merge value throws and becomes an error reply.
                        bool merge = root.TryGetProperty("options", out var opts) && opts.TryGetProperty("merge", out var mergeProp) && mergeProp.GetBoolean();
                        long setUpd = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Without merge, set replaces the stored document outright.
                        if (merge)
                        {
                            var existing = GetDoc(collection, id);
                            if (existing != null)
                            {
                                var envelope = existing.Value;
                                // The old data is merged only when the envelope reports
                                // exists:true; otherwise the new data is written as given.
                                if (envelope.TryGetProperty("exists", out var existsProp) && existsProp.GetBoolean())
                                {
                                    var oldData = envelope.GetProperty("data");
                                    setStr = MergeJson(oldData.GetRawText(), setStr);
                                }
                            }
                        }
                        PutDoc(collection, id, setStr, setUpd, false);
                        return JsonSerializer.Serialize(new { result = new { id = id } });

                    case "update":
                        // The patch is taken from "data", or from "patch" when "data" is absent.
                        var updStr = root.TryGetProperty("data", out var uDataProp)
                            ? uDataProp.GetRawText()
                            : (root.TryGetProperty("patch", out var pProp) ? pProp.GetRawText() : "{}");
                        long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var currentDoc = GetDoc(collection, id);
                        string currentJson = "{}";
                        // A missing document merges onto "{}", so update on an absent id creates
                        // it.
                        if (currentDoc != null)
                        {
                            var envelope = currentDoc.Value;
                            if (envelope.TryGetProperty("exists", out var existsProp) && existsProp.GetBoolean())
                            {
                                var oldData = envelope.GetProperty("data");
                                currentJson = oldData.GetRawText();
                            }
                        }
                        var finalJson = MergeJson(currentJson, updStr);
                        PutDoc(collection, id, finalJson, ts, false);
                        return JsonSerializer.Serialize(new { result = new { id = id } });

                    case "delete":
                        DeleteDoc(collection, id, false);
                        return JsonSerializer.Serialize(new { result = new { ok = true, id = id } });

                    case "changes":
                        // Defaults: since 0 and limit 500; a zero, negative or non-integer limit
                        // keeps 500.
                        long since = 0;
                        if (root.TryGetProperty("since", out var sinceProp) && sinceProp.ValueKind == JsonValueKind.Number)
                            sinceProp.TryGetInt64(out since);
                        int lim = 500;
                        if (root.TryGetProperty("limit", out var limProp) && limProp.ValueKind == JsonValueKind.Number && limProp.TryGetInt32(out int requestedLimit) && requestedLimit > 0)
                            lim = requestedLimit;
                        var cs = ChangesDocs(collection, since, lim);
                        return JsonSerializer.Serialize(new { result = cs });

                    case "query":
                        // With no "spec" property, the whole request object serves as the query
                        // spec.
                        var qres = QueryDocs(collection, root.TryGetProperty("spec", out var sProp) ? sProp : root);
                        return JsonSerializer.Serialize(new { result = qres });

                    case "count":
                        return JsonSerializer.Serialize(new { result = new { count = CountDocs(collection) } });

                    case "batch":
                        // The first failed sub-operation's error is the batch's answer.
                        string? batchError = null;
                        // Sub-operations run in order and failures do not stop the loop, so
                        // earlier and later successful writes remain; nested batches recurse
                        // through ExecuteOp.
                        if (root.TryGetProperty("ops", out var opsArray) && opsArray.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var opElem in opsArray.EnumerateArray())
                            {
                                var subResult = ExecuteOp(opElem.GetRawText());
                                // Failure is detected by text prefix, which matches because the
                                // catch below serialises an object whose only property is "error".
                                if (batchError == null && subResult.StartsWith("{\"error\":", StringComparison.Ordinal)) batchError = subResult;
                            }
                        }
                        return batchError ?? JsonSerializer.Serialize(new { result = new { ok = true } });

                    // "clear" and "wipe" are aliases for emptying the named collection.
                    case "clear":
                    case "wipe":
                        ClearCollection(collection);
                        return JsonSerializer.Serialize(new { result = new { ok = true, collection = collection } });

                    case "clearTransactions":
                    case "resetTransactions":
                        ClearAllTransactions();
                        return JsonSerializer.Serialize(new { result = new { ok = true } });

                    case "collections":
                        return JsonSerializer.Serialize(new { result = ListCollections() });

                    case "nextToken":
                        // The whole request is handed over so the allocator can read its own
                        // fields.
                        return JsonSerializer.Serialize(new { result = AllocateNextTokenAtomic(root) });

                    default:
                        return JsonSerializer.Serialize(new { result = new { ok = true } });
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised inside the dispatch are reported to the caller as JSON rather
                // than thrown.
                return JsonSerializer.Serialize(new { error = new { message = ex.Message } });
            }
        }

        // ================= Helpers =================
        private static long ReadJsonLong(JsonElement obj, string propName)
        {
            // Missing property gives 0, as do booleans, nulls, objects and unparseable strings.
            if (!obj.TryGetProperty(propName, out var p)) return 0;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n)) return n;
            // Fractional or out-of-range numbers are cast, truncating toward zero: 12.9 gives 12,
            // -1.5 gives -1.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)) return (long)d;
            if (p.ValueKind == JsonValueKind.String)
            {
                var s = p.GetString()?.Trim();
                if (!string.IsNullOrEmpty(s))
                {
                    if (long.TryParse(s, out var n2)) return n2;
                    // A non-numeric string is tried as a date and converted to Unix milliseconds.
                    if (DateTimeOffset.TryParse(s, out var dto))
                        return dto.ToUnixTimeMilliseconds();
                }
            }
            return 0;
        }

        private static int ReadJsonInt(JsonElement obj, string propName)
        {
            if (!obj.TryGetProperty(propName, out var p)) return 0;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n)) return n;
            // Fractions are floored here, unlike ReadJsonLong: 3.7 gives 3 but -3.2 gives -4.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)) return (int)Math.Floor(d);
            // Strings are accepted only as whole integers; no date parsing is attempted.
            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString()?.Trim(), out var n2)) return n2;
            return 0;
        }

        private static string ReadJsonStr(JsonElement obj, string propName)
        {
            if (!obj.TryGetProperty(propName, out var p)) return "";
            if (p.ValueKind == JsonValueKind.String)
                return p.GetString()?.Trim() ?? "";
            // Numbers come back as their raw JSON text, so 42.0 stays "42.0" rather than "42".
            if (p.ValueKind == JsonValueKind.Number)
                return p.GetRawText();
            return "";
        }

        private static bool BranchMatchesForToken(string b1, string b2)
        {
            var x = (b1 ?? "").Trim();
            var y = (b2 ?? "").Trim();
            // Empty, "*" or "b_main" on either side acts as a wildcard: ("b_main","b2") matches
            // while ("b1","b2") does not.
            if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y) || x == "*" || y == "*"
                || x.Equals("b_main", StringComparison.OrdinalIgnoreCase) || y.Equals("b_main", StringComparison.OrdinalIgnoreCase))
                return true;
            // Otherwise the trimmed codes are compared ignoring case, so ("B1 ","b1") matches.
            return x.Equals(y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
