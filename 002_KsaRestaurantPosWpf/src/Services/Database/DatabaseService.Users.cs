/*
 * Keeps user accounts and the company block of the app settings in the document store, reading
 * through GetDoc and QueryDocs and writing with PutDoc and DeleteDoc. Every user record returned
 * to callers passes through NormalizeUserElement, which adds an id and a hasPin flag. Create and
 * update copy incoming JSON into a dictionary, turn any plain pin or password into a salted scrypt
 * record from HashScryptRecord, and write the whole document back. Password and PIN checks run
 * ScryptHash again and compare in fixed time, while values stored as plain text are compared
 * directly. EnsureCompanyDetailsFromLicense runs on a worker thread and rewrites settings/app only
 * while the company name is still blank or one of the listed names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Sets the company name from forcedName, or from the activated license customer when
        /// forcedName is null. It writes nothing when the current name has already been changed
        /// away from the listed values.
        /// </summary>
        public Task EnsureCompanyDetailsFromLicense(string forcedName = null) => Task.Run(() =>
        {
            // Every exception is swallowed, so the returned Task always completes without a fault
            // and callers cannot tell whether anything was written.
            try
            {
                string actName = forcedName ?? KsaRestaurantPos.Wpf.Services.License.LicenseService.GetActivatedCustomerName();
                // A blank name, or a name that starts with cust_, leaves the settings untouched.
                if (string.IsNullOrWhiteSpace(actName) || actName.StartsWith("cust_")) return;

                // The store wraps the document as { exists, data }. A missing document or a
                // non-object data value starts from an empty object, so a fresh settings document
                // is created.
                var settingsDoc = GetDoc("settings", "app");
                JsonObject data = new JsonObject();
                if (settingsDoc.HasValue)
                {
                    if (settingsDoc.Value.TryGetProperty("exists", out var exists) && exists.GetBoolean())
                    {
                        if (settingsDoc.Value.TryGetProperty("data", out var dataProp) && dataProp.ValueKind == JsonValueKind.Object)
                        {
                            // Re-parsing the raw text gives a mutable JsonObject that can be
                            // edited and then serialized back. A JsonElement is read-only.
                            data = JsonNode.Parse(dataProp.GetRawText()) as JsonObject ?? new JsonObject();
                        }
                    }
                }

                // When there is no company object yet, a new one is created and attached at the
                // save step below.
                var company = data["company"] as JsonObject ?? new JsonObject();
                string curName = company["name"]?.ToString() ?? "";
                
                // A name is replaced only when it is blank, contains the listed text, or equals
                // one of the two listed names, ignoring case. For example, a stored name of
                // restaurant is replaced, but Restaurant Two is not.
                if (string.IsNullOrWhiteSpace(curName) || curName.Contains("Al-Bustan", StringComparison.OrdinalIgnoreCase) || curName.Equals("Commercial Store", StringComparison.OrdinalIgnoreCase) || curName.Equals("Restaurant", StringComparison.OrdinalIgnoreCase))
                {
                    company["name"] = actName.Trim();
                    // Each of these fields is cleared only when it still holds the listed text, so
                    // values the owner has typed in survive.
                    if (company["vatNumber"]?.ToString() == "310123456700003") company["vatNumber"] = "";
                    if (company["address"]?.ToString()?.Contains("King Fahd Road") == true) company["address"] = "";
                    if (company["phone"]?.ToString()?.Contains("123 4567") == true) company["phone"] = "";
                    if (company["nameAr"]?.ToString()?.Contains("البستان") == true) company["nameAr"] = "";
                    
                    data["company"] = company;
                    // The modification time is in Unix milliseconds, the same unit used by every
                    // PutDoc call in this file.
                    long modTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    PutDoc("settings", "app", data.ToJsonString(), modTs, true);
                    // This is called after the write, so the settings in the store are already
                    // updated when the mirroring runs.
                    MirrorPrimarySettingsToSqliteFallback();
                }
            }
            catch (Exception) { }
        });

        /// <summary>
        /// Returns a copy of a user's data with id filled from fallbackId when it is missing or
        /// blank. When hasPin is absent, it is derived from the record. An existing hasPin is kept
        /// as it is, even when it disagrees with the pin field.
        /// </summary>
        private static JsonElement NormalizeUserElement(JsonElement dataElem, string fallbackId)
        {
            try
            {
                // Values that are not objects are returned unchanged. ListUsers relies on this
                // when a stored data value is not an object.
                if (dataElem.ValueKind != JsonValueKind.Object) return dataElem;
                var obj = JsonNode.Parse(dataElem.GetRawText()) as JsonObject;
                if (obj == null) return dataElem;

                if (!obj.ContainsKey("id") || string.IsNullOrWhiteSpace(obj["id"]?.ToString()))
                {
                    obj["id"] = fallbackId;
                }
                if (!obj.ContainsKey("hasPin"))
                {
                    bool hasPin = false;
                    if (dataElem.TryGetProperty("pin", out var p))
                    {
                        // A string pin counts when it is non-blank, and an object pin counts when
                        // its hash is non-blank. A hash that is not a string makes GetString
                        // throw, and the catch then returns the original element.
                        if (p.ValueKind == JsonValueKind.String) hasPin = !string.IsNullOrWhiteSpace(p.GetString());
                        else if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("hash", out var ph)) hasPin = !string.IsNullOrWhiteSpace(ph.GetString());
                    }
                    obj["hasPin"] = hasPin;
                }

                // The result is a fresh element that does not depend on the source document's
                // memory.
                return JsonSerializer.SerializeToElement(obj);
            }
            catch { return dataElem; }
        }

        /// <summary>
        /// Checks a secret against a stored { algo, salt, hash } record. A record that is not an
        /// object, has a missing or empty field, or names any algo other than scrypt (in any case)
        /// fails. Malformed hex throws and is caught as a failed check.
        /// </summary>
        private static bool VerifyScryptRecord(string secret, JsonElement recElem)
        {
            try
            {
                if (recElem.ValueKind != JsonValueKind.Object) return false;
                string algo = recElem.TryGetProperty("algo", out var algoP) && algoP.ValueKind == JsonValueKind.String ? algoP.GetString() ?? "" : "";
                if (!string.Equals(algo, "scrypt", StringComparison.OrdinalIgnoreCase)) return false;

                string saltB64 = recElem.TryGetProperty("salt", out var saltP) && saltP.ValueKind == JsonValueKind.String ? saltP.GetString() ?? "" : "";
                string hashHex = recElem.TryGetProperty("hash", out var hashP) && hashP.ValueKind == JsonValueKind.String ? hashP.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(saltB64) || string.IsNullOrEmpty(hashHex)) return false;

                // The salt goes in as the UTF-8 bytes of its Base64 text, not as the decoded
                // bytes, in the same way HashScryptRecord made it. Changing either side alone
                // would make every stored record fail.
                var computed = ScryptHash(secret ?? "", saltB64);
                var expected = Convert.FromHexString(hashHex);
                // FixedTimeEquals returns false when the lengths differ, so a hash of the wrong
                // length fails without throwing.
                return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(computed, expected);
            }
            catch { return false; }
        }

        // The one set of scrypt parameters that stored records are made and checked with.
        private static byte[] ScryptHash(string secret, string saltB64) =>
            Org.BouncyCastle.Crypto.Generators.SCrypt.Generate(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(saltB64), 16384, 8, 1, 64);

        /// <summary>
        /// Builds the record that VerifyScryptRecord reads. Sixteen random bytes become a
        /// 24-character Base64 salt, and the 64-byte scrypt output becomes 128 lowercase hex
        /// characters.
        /// </summary>
        private static Dictionary<string, object> HashScryptRecord(string secret)
        {
            string saltB64 = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            return new Dictionary<string, object> { ["algo"] = "scrypt", ["salt"] = saltB64, ["hash"] = Convert.ToHexString(ScryptHash(secret, saltB64)).ToLowerInvariant() };
        }

        /// <summary>
        /// Returns true only when the password equals a non-empty plain password or pass string, or
        /// when it verifies against a scrypt record held in pass. An empty stored value never
        /// matches, even an empty input.
        /// </summary>
        public bool VerifyUserPassword(JsonElement uDoc, string password)
        {
            if (uDoc.ValueKind != JsonValueKind.Object) return false;
            
            // 1. Check plain 'password' property
            if (uDoc.TryGetProperty("password", out var pProp) && pProp.ValueKind == JsonValueKind.String)
            {
                string stored = pProp.GetString() ?? "";
                if (!string.IsNullOrEmpty(stored) && stored == password) return true;
            }

            // 2. Check 'pass' property (scrypt or plain)
            if (uDoc.TryGetProperty("pass", out var passProp))
            {
                // An object in pass is checked as a scrypt record. If that check fails, the string
                // branch below cannot apply, because the value kind is Object.
                if (passProp.ValueKind == JsonValueKind.Object && VerifyScryptRecord(password, passProp)) return true;
                if (passProp.ValueKind == JsonValueKind.String)
                {
                    string stored = passProp.GetString() ?? "";
                    if (!string.IsNullOrEmpty(stored) && stored == password) return true;
                }
            }

            // 3. An account with no password configured is refused
            bool hasPass = false;
            if (uDoc.TryGetProperty("password", out var passwordEl) && passwordEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(passwordEl.GetString())) hasPass = true;
            else if (uDoc.TryGetProperty("pass", out var passEl))
            {
                if (passEl.ValueKind == JsonValueKind.Object) hasPass = true;
                else if (passEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(passEl.GetString())) hasPass = true;
            }
            if (!hasPass) return false;

            return false;
        }

        /// <summary>
        /// Resolves a user in this order: a document whose id equals the trimmed query, then the
        /// first exact email match (ignoring case), then the first exact name match, then the first
        /// email whose part before @ equals the query.
        /// </summary>
        public JsonElement? GetUser(string idOrEmailOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrEmailOrName)) return null;
            string q = idOrEmailOrName.Trim();

            // 1. Direct ID lookup
            var doc = GetDoc("users", q);
            // The direct lookup runs first, so a user whose document id equals the query wins over
            // any user whose email or name matches.
            if (doc.HasValue && doc.Value.TryGetProperty("exists", out var exists) && exists.GetBoolean())
            {
                return NormalizeUserElement(doc.Value.GetProperty("data"), q);
            }

            // 2. Scan list for email or name
            var arr = QueryDocs("users");
            if (arr.HasValue && arr.Value.ValueKind == JsonValueKind.Array)
            {
                JsonElement? nameMatch = null;
                JsonElement? emailPrefixMatch = null;

                foreach (var el in arr.Value.EnumerateArray())
                {
                    if (el.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
                    {
                        string docId = el.TryGetProperty("id", out var eid) && eid.ValueKind == JsonValueKind.String ? eid.GetString() ?? "" : "";
                        string uEmail = d.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.String ? (em.GetString() ?? "").Trim() : "";
                        string uName = d.TryGetProperty("name", out var un) && un.ValueKind == JsonValueKind.String ? (un.GetString() ?? "").Trim() : "";

                        // An exact email match returns at once. A name match or prefix match is
                        // only remembered, because a later element could still match the email
                        // exactly.
                        if (!string.IsNullOrEmpty(uEmail) && string.Equals(uEmail, q, StringComparison.OrdinalIgnoreCase)) return NormalizeUserElement(d, docId);
                        if (nameMatch == null && !string.IsNullOrEmpty(uName) && string.Equals(uName, q, StringComparison.OrdinalIgnoreCase)) nameMatch = NormalizeUserElement(d, docId);
                        // This runs only for queries without @. For example, a query of ali
                        // matches an email that begins with ali@, but only when no user has an
                        // exact email or name match.
                        if (emailPrefixMatch == null && !q.Contains('@') && !string.IsNullOrEmpty(uEmail) && uEmail.StartsWith(q + "@", StringComparison.OrdinalIgnoreCase)) emailPrefixMatch = NormalizeUserElement(d, docId);
                    }
                }

                if (nameMatch.HasValue) return nameMatch;
                if (emailPrefixMatch.HasValue) return emailPrefixMatch;
            }
            return null;
        }

        /// <summary>
        /// Returns every stored user whose element has a data property, normalized, in the order
        /// QueryDocs gives. The list is empty when the query returns nothing or something that is
        /// not an array.
        /// </summary>
        public List<JsonElement> ListUsers()
        {
            var list = new List<JsonElement>();
            var arr = QueryDocs("users");
            if (arr.HasValue && arr.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.Value.EnumerateArray())
                {
                    if (el.TryGetProperty("data", out var d))
                    {
                        string docId = el.TryGetProperty("id", out var eid) && eid.ValueKind == JsonValueKind.String ? eid.GetString() ?? "" : "";
                        list.Add(NormalizeUserElement(d, docId));
                    }
                }
            }
            return list;
        }

        public object CreateUser(JsonElement userData)
        {
            return CreateUser(userData, out _);
        }

        /// <summary>
        /// Creates a user document and returns an anonymous { ok, error } or { ok, id, user }
        /// object. The same message is also placed in error. Each field read here must be a string
        /// or null when present, because any other kind makes GetString throw.
        /// </summary>
        public object CreateUser(JsonElement userData, out string error)
        {
            error = "";
            string name = userData.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
            string email = userData.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "";
            // Role defaults to cashier when it is absent or null.
            string role = userData.TryGetProperty("role", out var rl) ? rl.GetString() ?? "cashier" : "cashier";
            string pin = userData.TryGetProperty("pin", out var pn) ? pn.GetString() ?? "" : "";
            string plainPass = userData.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "";
            string userId = userData.TryGetProperty("id", out var uid) ? uid.GetString() ?? "" : "";

            if (string.IsNullOrWhiteSpace(name)) { error = "User name is required."; return new { ok = false, error = error }; }

            if (string.IsNullOrWhiteSpace(userId))
            {
                userId = !string.IsNullOrWhiteSpace(email) ? email.ToLower().Replace("@", "_").Replace(".", "_") : "user_" + System.Guid.NewGuid().ToString("N").Substring(0,8);
            }

            // GetUser also matches emails and names, so a new id that equals another user's email
            // or name is reported as already existing.
            var existing = GetUser(userId);
            if (existing != null) { error = $"User '{userId}' already exists."; return new { ok = false, error = error }; }

            var finalDict = new Dictionary<string, object>();
            if (userData.ValueKind == JsonValueKind.Object)
            {
                // Every incoming property is copied, so fields this method does not handle are
                // still stored. Null items in an array are dropped, while other non-string items
                // make GetString throw. Objects are stored as their raw JSON text.
                foreach (var kvp in userData.EnumerateObject())
                {
                    switch (kvp.Value.ValueKind)
                    {
                        case JsonValueKind.String: finalDict[kvp.Name] = kvp.Value.GetString(); break;
                        case JsonValueKind.True: finalDict[kvp.Name] = true; break;
                        case JsonValueKind.False: finalDict[kvp.Name] = false; break;
                        case JsonValueKind.Number:
                            if (kvp.Value.TryGetInt64(out long l)) finalDict[kvp.Name] = l;
                            else if (kvp.Value.TryGetDouble(out double d)) finalDict[kvp.Name] = d;
                            break;
                        case JsonValueKind.Array:
                            var list = new List<string>();
                            foreach (var item in kvp.Value.EnumerateArray())
                            {
                                var strVal = item.GetString();
                                if (strVal != null) list.Add(strVal);
                            }
                            finalDict[kvp.Name] = list;
                            break;
                        case JsonValueKind.Null: finalDict[kvp.Name] = null; break;
                        default: finalDict[kvp.Name] = kvp.Value.GetRawText(); break;
                    }
                }
            }

            // These values override whatever was copied above, so the stored id, name and role are
            // always the values that were checked here.
            finalDict["id"] = userId;
            finalDict["name"] = name;
            // A user without an email gets the id as the email, which lets GetUser find the user
            // by that value.
            finalDict["email"] = string.IsNullOrWhiteSpace(email) ? userId : email;
            finalDict["role"] = role;
            // The plain pin copied in above is overwritten by its scrypt record. Without a pin,
            // any hasPin the caller sent is kept, and false is used otherwise.
            if (!string.IsNullOrEmpty(pin)) { finalDict["pin"] = HashScryptRecord(pin); finalDict["hasPin"] = true; }
            else if (!finalDict.ContainsKey("hasPin")) finalDict["hasPin"] = false;
            // The plain password is removed, and only its scrypt record is stored under pass.
            if (!string.IsNullOrEmpty(plainPass)) { finalDict.Remove("password"); finalDict["pass"] = HashScryptRecord(plainPass); }
            if (!finalDict.ContainsKey("active")) finalDict["active"] = true;
            // createdAt is always set here, so a caller-supplied value is replaced.
            finalDict["createdAt"] = DateTime.UtcNow.ToString("o");

            long modTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            PutDoc("users", userId, System.Text.Json.JsonSerializer.Serialize(finalDict), modTs);

            return new { ok = true, id = userId, user = finalDict };
        }

        public object UpdateUser(string id, JsonElement patch)
        {
            return UpdateUser(id, patch, out _);
        }

        /// <summary>
        /// Merges patch over the stored user and writes the result as a whole document under id.
        /// The return shape and error handling follow CreateUser.
        /// </summary>
        public object UpdateUser(string id, JsonElement patch, out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(id)) { error = "User ID is required."; return new { ok = false, error = error }; }
            var existing = GetUser(id);
            if (existing == null) { error = $"User '{id}' not found."; return new { ok = false, error = error }; }

            // Values deserialized into object become JsonElement instances, so untouched fields
            // are serialized back in their original JSON form.
            var merged = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(existing.Value.GetRawText()) ?? new Dictionary<string, object>();
            merged["id"] = id;

            if (patch.ValueKind == JsonValueKind.Object)
            {
                foreach (var kvp in patch.EnumerateObject())
                {
                    // The id cannot be changed through a patch.
                    if (kvp.Name == "id") continue;
                    // A null or blank password or pin in the patch is skipped, so an edit form
                    // that sends empty credential fields keeps the existing ones.
                    if ((kvp.Name == "password" || kvp.Name == "pin") && (kvp.Value.ValueKind == JsonValueKind.Null || (kvp.Value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(kvp.Value.GetString())))) continue;

                    switch (kvp.Value.ValueKind)
                    {
                        // A new pin or password string is stored raw here for a moment, then
                        // replaced by its hashed form in the steps below.
                        case JsonValueKind.String: merged[kvp.Name] = kvp.Value.GetString(); break;
                        case JsonValueKind.True: merged[kvp.Name] = true; break;
                        case JsonValueKind.False: merged[kvp.Name] = false; break;
                        case JsonValueKind.Number:
                            if (kvp.Value.TryGetInt64(out long l)) merged[kvp.Name] = l;
                            else if (kvp.Value.TryGetDouble(out double d)) merged[kvp.Name] = d;
                            break;
                        case JsonValueKind.Array:
                            var list = new List<string>();
                            foreach (var item in kvp.Value.EnumerateArray())
                            {
                                var strVal = item.GetString();
                                if (strVal != null) list.Add(strVal);
                            }
                            merged[kvp.Name] = list;
                            break;
                        default:
                            merged[kvp.Name] = kvp.Value.GetRawText(); break;
                    }
                }
            }

            // A pin given as a JSON number is hashed from its text, so 1234 is hashed as the text
            // 1234. Any pinPlain value is removed along with the old pin.
            if (patch.ValueKind == JsonValueKind.Object && patch.TryGetProperty("pin", out var newPin) && newPin.ValueKind is JsonValueKind.String or JsonValueKind.Number && !string.IsNullOrWhiteSpace(newPin.ToString())) { merged["pin"] = HashScryptRecord(newPin.ToString()); merged.Remove("pinPlain"); }
            // As in CreateUser, the plain password property is removed and the hash goes into
            // pass.
            if (patch.ValueKind == JsonValueKind.Object && patch.TryGetProperty("password", out var newPass) && newPass.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(newPass.GetString())) { merged.Remove("password"); merged["pass"] = HashScryptRecord(newPass.GetString()); }

            // hasPin is recomputed whenever a pin exists. A hashed record or an existing object
            // pin gives non-empty text, so it counts as set, while an empty stored string pin
            // gives false.
            if (merged.ContainsKey("pin"))
            {
                string pVal = merged["pin"]?.ToString() ?? "";
                merged["hasPin"] = !string.IsNullOrEmpty(pVal);
            }

            long modTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            PutDoc("users", id, System.Text.Json.JsonSerializer.Serialize(merged), modTs);
            return new { ok = true, id, user = merged };
        }

        /// <summary>
        /// Only the exact id admin, case-sensitive, is protected. Other ids are deleted without
        /// checking that they exist, and the result is then true.
        /// </summary>
        public bool DeleteUser(string id, out string error)
        {
            error = "";
            if (id == "admin") { error = "Cannot delete the primary Administrator account."; return false; }
            DeleteDoc("users", id);
            return true;
        }

        /// <summary>
        /// Finds an active user or staff record by PIN. Records whose active is false are skipped,
        /// and records without active count as active. An admin match returns at once. Otherwise
        /// the first non-admin match is returned once both collections have been scanned.
        /// </summary>
        public JsonElement? GetUserByPin(string pin)
        {
            if (string.IsNullOrWhiteSpace(pin)) return null;
            string query = pin.Trim();

            JsonElement? exactMatch = null;
            JsonElement? adminMatch = null;
            // Set when any active record in either collection has any PIN field at all, whether or
            // not it matched. The 1234 fallback below depends on it.
            bool hasSecuredPin = false;

            // users is scanned before staff. Only records in users can be treated as admin.
            string[] targetCollections = new[] { "users", "staff" };
            foreach (var coll in targetCollections)
            {
                var arr = QueryDocs(coll);
                if (arr.HasValue && arr.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in arr.Value.EnumerateArray())
                    {
                        if (!el.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object) continue;

                        if (d.TryGetProperty("active", out var act) && act.ValueKind == JsonValueKind.False) continue;

                        string docId = el.TryGetProperty("id", out var docIdElem) && docIdElem.ValueKind == JsonValueKind.String ? docIdElem.GetString() ?? "" : "";
                        bool isAdmin = coll == "users" && (string.Equals(docId, "admin", StringComparison.OrdinalIgnoreCase) ||
                                        (d.TryGetProperty("role", out var rl) && rl.ValueKind == JsonValueKind.String && string.Equals(rl.GetString(), "admin", StringComparison.OrdinalIgnoreCase)));

                        // The first admin found is kept whether or not its PIN matches, for use
                        // only by the 1234 fallback.
                        if (isAdmin && !adminMatch.HasValue)
                        {
                            adminMatch = NormalizeUserElement(d, docId);
                        }

                        bool pinMatched = false;

                        // The fields are tried in this order: pinPlain, pin, posPin, then pinHash.
                        // Each later field is checked only while no earlier one has matched.
                        if (d.TryGetProperty("pinPlain", out var pp) && pp.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(pp.GetString()))
                        {
                            hasSecuredPin = true;
                            if (pp.GetString() == query) pinMatched = true;
                        }

                        if (!pinMatched && d.TryGetProperty("pin", out var pinP))
                        {
                            if (pinP.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(pinP.GetString()))
                            {
                                hasSecuredPin = true;
                                if (pinP.GetString() == query) pinMatched = true;
                            }
                            else if (pinP.ValueKind == JsonValueKind.Number)
                            {
                                hasSecuredPin = true;
                                // A numeric PIN is compared through its JSON text, so a stored
                                // 1234 matches the query 1234.
                                if (pinP.ToString() == query) pinMatched = true;
                            }
                            else if (pinP.ValueKind == JsonValueKind.Object)
                            {
                                hasSecuredPin = true;
                                // An object PIN goes through the same scrypt check as passwords,
                                // so records written by CreateUser and UpdateUser match here.
                                if (VerifyScryptRecord(query, pinP)) pinMatched = true;
                            }
                        }

                        if (!pinMatched && d.TryGetProperty("posPin", out var posPinP))
                        {
                            if (posPinP.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(posPinP.GetString()))
                            {
                                hasSecuredPin = true;
                                if (posPinP.GetString() == query) pinMatched = true;
                            }
                            else if (posPinP.ValueKind == JsonValueKind.Number)
                            {
                                hasSecuredPin = true;
                                if (posPinP.ToString() == query) pinMatched = true;
                            }
                            else if (posPinP.ValueKind == JsonValueKind.Object)
                            {
                                hasSecuredPin = true;
                                if (VerifyScryptRecord(query, posPinP)) pinMatched = true;
                            }
                        }

                        if (!pinMatched && d.TryGetProperty("pinHash", out var pinHashP))
                        {
                            if (pinHashP.ValueKind == JsonValueKind.Object)
                            {
                                hasSecuredPin = true;
                                if (VerifyScryptRecord(query, pinHashP)) pinMatched = true;
                            }
                        }

                        if (pinMatched)
                        {
                            var normalized = NormalizeUserElement(d, docId);
                            // Returning at once means an admin with this PIN beats any non-admin
                            // with the same PIN found earlier in the scan.
                            if (isAdmin)
                            {
                                return normalized;
                            }

                            if (!exactMatch.HasValue) exactMatch = normalized;
                        }
                    }
                }
            }

            if (exactMatch.HasValue) return exactMatch;

            // The fixed PIN 1234 is accepted only when no active record in either collection has a
            // PIN and ListUsers finds no users at all.
            if (query == "1234")
            {
                if (!hasSecuredPin && ListUsers().Count == 0)
                {
                    if (adminMatch.HasValue) return adminMatch;

                    // When no stored admin was found, an admin record is built in memory and
                    // returned without being stored, with access to the b_main branch.
                    var emergencyAdmin = new
                    {
                        id = "admin",
                        name = "Administrator",
                        email = "admin",
                        role = "admin",
                        active = true,
                        hasPin = true,
                        branches = new[] { "b_main" }
                    };
                    return System.Text.Json.JsonSerializer.SerializeToElement(emergencyAdmin);
                }
            }

            return null;
        }
    }
}
