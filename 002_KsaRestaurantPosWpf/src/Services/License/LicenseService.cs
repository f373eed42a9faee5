/*
 * Decides whether this terminal may run, either under an Ed25519-signed license token bound to a
 * hashed machine fingerprint, or under a trial limited by days since install and invoices created.
 * State is kept as DPAPI-protected JSON in the user's local app data. Verified tokens are copied
 * to two plain-text backup files and a database settings document. The trial's install date,
 * last-seen time and peak invoice count are mirrored to a machine-wide file, a registry value and
 * the database; merging them always keeps the earliest install date and the highest peak.
 * CheckLicense is the main path: it detects clock rollback, recovers or verifies a token (with a
 * ten-minute cache), and otherwise computes trial limits. Public state-changing methods hold
 * _lock, and every result is shaped by BuildResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Microsoft.Win32;
using KsaRestaurantPos.Wpf.Services.Database;

namespace KsaRestaurantPos.Wpf.Services.License;

public class LicenseService
{
    private const string PortalResolveUrl = "https://license-portal.example/api/telemetry/resolve-license";

    /// <summary>
    /// DPAPI-protected JSON of LicenseState, readable only by the same Windows user.
    /// </summary>
    private readonly string _licenseFilePath;
    /// <summary>
    /// Plain-text copy of the last verified token in the user's local app data.
    /// </summary>
    private readonly string _tokenBackupPath;
    /// <summary>
    /// Plain-text token copy under CommonApplicationData, shared by every user of the machine.
    /// </summary>
    private readonly string _machineTokenBackupPath;
    /// <summary>
    /// Trial anchor file protected with LocalMachine scope, so any account on this machine can
    /// decrypt it.
    /// </summary>
    private readonly string _machineAnchorPath;
    /// <summary>
    /// Key under HKEY_CURRENT_USER whose value holds the Base64 text of the user-scoped protected
    /// anchor JSON.
    /// </summary>
    private const string RegistryAnchorKey = @"Software\FenroDexRestaurant";
    private const string RegistryAnchorValue = "TrialAnchor";

    /// <summary>
    /// In-memory license state: loaded in the constructor, written by SaveState, and changed only
    /// under _lock after construction.
    /// </summary>
    private LicenseState _state;

    // Cache MachineId; same every session
    private static string _cachedMachineId;

    // Skip full crypto verification when key unchanged and recently verified
    private LicensePayload _cachedVerifiedPayload;
    /// <summary>
    /// The cache counts only while this string equals _state.LicenseToken ordinally and
    /// _lastTokenVerifiedUtc is less than ten minutes old.
    /// </summary>
    private string _cachedVerifiedToken;
    private readonly object _lock = new();
    private DateTime _lastTokenVerifiedUtc = DateTime.MinValue;
    private DateTime _lastStateSavedUtc = DateTime.MinValue;
    /// <summary>
    /// Limits portal lookups from TryRecoverStoredOrPortalToken to one every two minutes.
    /// </summary>
    private DateTime _lastPortalCheckUtc = DateTime.MinValue;

    /// <summary>
    /// Every path must be set before LoadState runs, because LoadState reads the state file and
    /// both token backups. The SyncTrialAnchor call that follows merges the machine-file and
    /// registry anchors into the loaded state and writes them back. As a result, a newly created
    /// state file still inherits an older install date or a higher peak. No database is available
    /// at this point, so the database anchor is only read later, from CheckLicense.
    /// </summary>
    public LicenseService()
    {
        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDexRestaurant");
        Directory.CreateDirectory(appDir);
        _licenseFilePath = Path.Combine(appDir, "license.dat");
        _tokenBackupPath = Path.Combine(appDir, "activated-token.txt");

        var machineDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenroDexRestaurant");
        // Creating the folder can fail for a limited account; the error is ignored, and later
        // reads and writes to these paths fail inside their own try blocks.
        try { Directory.CreateDirectory(machineDir); } catch { }
        _machineTokenBackupPath = Path.Combine(machineDir, "activated-token.txt");
        _machineAnchorPath = Path.Combine(machineDir, ".sysanchor");

        _state = LoadState();
        SyncTrialAnchor(null, true);
        _lastStateSavedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Reads the state file directly, with no instance needed. It returns ClientName, or CustomerId
    /// when ClientName is blank, trimmed. It returns null when the file is missing or cannot be
    /// decrypted, when there is no payload, or when the name is blank or starts with "cust_".
    /// </summary>
    public static string GetActivatedCustomerName()
    {
        try
        {
            var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDexRestaurant");
            var licenseFilePath = Path.Combine(appDir, "license.dat");
            if (File.Exists(licenseFilePath))
            {
                var protectedData = File.ReadAllBytes(licenseFilePath);
                // Uses the same entropy and CurrentUser scope as SaveState; any mismatch throws
                // and ends in the null return.
                var unprotected = ProtectedData.Unprotect(protectedData, GetEntropy(), DataProtectionScope.CurrentUser);
                var jsonStr = Encoding.UTF8.GetString(unprotected);
                var state = JsonSerializer.Deserialize<LicenseState>(jsonStr);
                if (state != null && state.Payload != null)
                {
                    var name = !string.IsNullOrWhiteSpace(state.Payload.ClientName)
                        ? state.Payload.ClientName
                        : state.Payload.CustomerId;
                    if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith("cust_"))
                    {
                        return name.Trim();
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Caches the value in a static field shared by all instances. There is no lock, but two racing
    /// callers only compute the same value twice.
    /// </summary>
    public string MachineId =>
        _cachedMachineId ?? (_cachedMachineId = GetMachineId());

    /// <summary>
    /// Hashes the computer name, the registry MachineGuid, the processor count and a fixed suffix
    /// with SHA-256. It keeps the first 12 upper-case hex digits in three groups of four after the
    /// prefix. For example, a hash starting 3FA91C07B2D4 gives an id ending -3FA9-1C07-B2D4.
    /// </summary>
    public static string GetMachineId()
    {
        try
        {
            string machineGuid = "";
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key != null)
                {
                    machineGuid = key.GetValue("MachineGuid")?.ToString() ?? "";
                }
            }
            catch { }

            // Renaming the computer or changing the reported core count produces a different id,
            // so a node-bound token stops matching. An unreadable MachineGuid contributes an empty
            // string.
            var raw = $"{Environment.MachineName}|{machineGuid}|{Environment.ProcessorCount}|FenroDexKSA";
            using var sha = SHA256.Create();
            var hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
            // Format: ZALREVO-XXXX-XXXX-XXXX
            return $"ZALREVO-{hash.Substring(0, 4)}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}";
        }
        catch
        {
            // Every machine on which hashing throws gets this same fixed id.
            return "ZALREVO-KSA1-POS2-2026";
        }
    }

    /// <summary>
    /// SubjectPublicKeyInfo PEM holding the Ed25519 key; only signatures made with the matching
    /// private key verify.
    /// </summary>
    public static readonly string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MCowBQYDK2VwAyEAFaZRltLI4bgnlkCAj1B+bvi204VGANs8cliz7OH7bcc=
-----END PUBLIC KEY-----";

    /// <summary>
    /// Expects "&lt;base64url payload&gt;.&lt;base64url signature&gt;". Checks run in order:
    /// signature, JSON parse, status "active", node id, expiry. It returns false with the first
    /// failure's message. The payload out parameter is already set when the status, node or expiry
    /// check fails.
    /// </summary>
    public static bool VerifyCryptographicToken(string token, string machineId, out LicensePayload payload, out string errorMessage)
    {
        payload = null;
        errorMessage = "";
        // Runs before Trim, so null, blank and dot-less input all fail here with the malformed
        // message.
        if (string.IsNullOrWhiteSpace(token) || !token.Contains('.'))
        {
            errorMessage = "Malformed license token format.";
            return false;
        }

        token = token.Trim();
        // The split uses the last dot, so everything before it is treated as the signed payload
        // text.
        var dotIdx = token.LastIndexOf('.');
        var encodedPayload = token.Substring(0, dotIdx);
        var encodedSignature = token.Substring(dotIdx + 1);

        // The signature covers the UTF-8 bytes of the encoded payload text, not the decoded JSON.
        var dataBytes = Encoding.UTF8.GetBytes(encodedPayload);
        byte[] signatureBytes;
        try
        {
            signatureBytes = Base64UrlDecode(encodedSignature);
        }
        catch
        {
            errorMessage = "Invalid license signature encoding.";
            return false;
        }

        bool verified = false;
        try
        {
            using var reader = new StringReader(PublicKeyPem);
            var pemReader = new PemReader(reader);
            // PemReader may yield raw Ed25519 parameters or a SubjectPublicKeyInfo, and both are
            // handled. Any other object leaves pubKeyParams null, verified stays false, and the
            // "verification failed" message follows.
            var publicKeyObj = pemReader.ReadObject();

            Ed25519PublicKeyParameters pubKeyParams = null;
            if (publicKeyObj is Ed25519PublicKeyParameters rawKey)
            {
                pubKeyParams = rawKey;
            }
            else if (publicKeyObj is SubjectPublicKeyInfo spki)
            {
                // The cast throws for a non-Ed25519 key; that lands in the catch below as a
                // verification exception.
                pubKeyParams = (Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(spki);
            }

            if (pubKeyParams != null)
            {
                var verifier = new Ed25519Signer();
                verifier.Init(false, pubKeyParams);
                verifier.BlockUpdate(dataBytes, 0, dataBytes.Length);
                verified = verifier.VerifySignature(signatureBytes);
            }
        }
        catch (Exception ex)
        {
            errorMessage = "Cryptographic verification exception: " + ex.Message;
            return false;
        }

        if (!verified)
        {
            errorMessage = "Cryptographic signature verification failed. Token is invalid or forged.";
            return false;
        }

        // Parse payload
        try
        {
            // The payload is decoded only after the signature check passes.
            var payloadBytes = Base64UrlDecode(encodedPayload);
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);
            // Case-insensitive binding lets camelCase JSON keys such as nodeId fill the PascalCase
            // properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson, options);
        }
        catch (Exception je)
        {
            errorMessage = "Unreadable license payload JSON: " + je.Message;
            return false;
        }

        if (payload == null)
        {
            errorMessage = "Null license payload.";
            return false;
        }

        // A null Status also fails this comparison.
        if (!string.Equals(payload.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "License status is '" + payload.Status + "', not active.";
            return false;
        }

        // Check Node ID match (supports fuzzy/JS-agnostic matching)
        if (!IsNodeIdMatch(machineId, payload.NodeId))
        {
            errorMessage = $"Hardware mismatch. License is issued for terminal '{payload.NodeId}', but this computer is '{machineId}'.";
            return false;
        }

        // Check Expiration
        if (payload.ExpiresAt > 0)
        {
            // Compares in Unix milliseconds; a token is rejected starting from the first
            // millisecond after ExpiresAt.
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (nowMs > payload.ExpiresAt)
            {
                var expiryDate = DateTimeOffset.FromUnixTimeMilliseconds(payload.ExpiresAt).UtcDateTime;
                errorMessage = $"License expired on {expiryDate:yyyy-MM-dd}. Contact your supplier to renew.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A blank payload NodeId matches every machine. Otherwise the ids are tried as normalized
    /// letters and digits, as hex digits only, and by containment either way. For example, a NodeId
    /// of 3FA9-1C07-B2D4 matches a machine id ending -3FA9-1C07-B2D4, because hex "3fa91c07b2d4"
    /// occurs inside the normalized machine id. Two raw-string variants are tried last.
    /// </summary>
    public static bool IsNodeIdMatch(string currentMachineId, string payloadNodeId)
    {
        if (string.IsNullOrWhiteSpace(payloadNodeId)) return true;
        var normCurrent = NormalizeNodeId(currentMachineId);
        var hexCurrent = HexOnly(currentMachineId);
        var normPayload = NormalizeNodeId(payloadNodeId);
        var hexPayload = HexOnly(payloadNodeId);

        if (normCurrent == normPayload) return true;
        if (hexCurrent == hexPayload) return true;
        if (normPayload.Contains(hexCurrent) || normCurrent.Contains(hexPayload)) return true;
        
        // Handle equivalent environment/JS variations:
        var raw = currentMachineId.Trim().ToLowerInvariant();
        if (HexOnly(raw) == hexPayload) return true;
        if (("e" + HexOnly(raw.Replace("zalrevo", ""))) == hexPayload) return true;
        
        return false;
    }

    /// <summary>
    /// Rounds the remaining milliseconds up to whole days and never goes below zero. For example,
    /// 1.2 days left gives 2, and a passed expiry gives 0. A missing payload or a non-positive
    /// ExpiresAt returns defaultDays.
    /// </summary>
    public static int CalculateDaysLeft(LicensePayload payload, int defaultDays = 9999)
    {
        if (payload == null || payload.ExpiresAt <= 0) return defaultDays;
        var diffMs = payload.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return Math.Max(0, (int)Math.Ceiling(diffMs / 86400000.0));
    }

    /// <summary>
    /// Normalizing means the letter case and dashes of the machine id do not change the document
    /// id.
    /// </summary>
    private string GetDbLicenseDocId(string machineId) => "license_" + NormalizeNodeId(machineId);

    /// <summary>
    /// Writes the trimmed token to both backup files and upserts a settings document keyed by
    /// machine. Each target is tried independently and failures are ignored. A null or blank token
    /// writes nothing.
    /// </summary>
    private void PersistTokenToBackups(string token, KsaRestaurantPos.Wpf.Services.Database.DatabaseService dbService, string machineId)
    {
        var key = (token ?? "").Trim();
        if (string.IsNullOrEmpty(key)) return;

        // LOCAL DISK
        try { File.WriteAllText(_tokenBackupPath, key, Encoding.UTF8); } catch { }
        try { File.WriteAllText(_machineTokenBackupPath, key, Encoding.UTF8); } catch { }

        // DATABASE
        try
        {
            if (dbService != null)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var docId = GetDbLicenseDocId(machineId);
                var data = new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = docId,
                    ["machineId"] = machineId,
                    ["token"] = key,
                    ["updatedAt"] = now
                };
                dbService.PutDoc("settings", docId, data.ToJsonString(), now, throwOnError: false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Searches for a token that verifies against this machine: the user backup, then the machine
    /// backup, then license.json files, then the database document, then the throttled portal. It
    /// returns the first token that verifies, or null. Callers verify the result again to obtain
    /// its payload.
    /// </summary>
    private string TryRecoverStoredOrPortalToken(KsaRestaurantPos.Wpf.Services.Database.DatabaseService dbService, string machineId)
    {
        foreach (var path in new[] { _tokenBackupPath, _machineTokenBackupPath })
        {
            try
            {
                if (File.Exists(path))
                {
                    var key = File.ReadAllText(path, Encoding.UTF8).Trim();
                    if (VerifyCryptographicToken(key, machineId, out var p, out var e))
                        return key;
                }
            }
            catch { }
        }

        // Looks for a license.json in a fenrodex folder under roaming and local app data. It takes
        // the first string among token, licenseToken, licenseKey and key that verifies.
        foreach (var baseDir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            try
            {
                var p2 = Path.Combine(baseDir, "fenrodex", "license.json");
                if (File.Exists(p2))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(p2, Encoding.UTF8));
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        var candidates = new[] { "token", "licenseToken", "licenseKey", "key" };
                        foreach (var field in candidates)
                        {
                            if (doc.RootElement.TryGetProperty(field, out var el) && el.ValueKind == JsonValueKind.String)
                            {
                                var key = (el.GetString() ?? "").Trim();
                                if (VerifyCryptographicToken(key, machineId, out var p3, out var e))
                                    return key;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // 3. DATABASE
        try
        {
            if (dbService != null)
            {
                var docId = GetDbLicenseDocId(machineId);
                var dbDoc = dbService.GetDoc("settings", docId);
                // GetDoc results are read as an object with an "exists" flag and a "data" object;
                // any other shape is skipped.
                if (dbDoc.HasValue && dbDoc.Value.ValueKind == JsonValueKind.Object)
                {
                    if (dbDoc.Value.TryGetProperty("exists", out var existsEl) && existsEl.ValueKind == JsonValueKind.True)
                    {
                        if (dbDoc.Value.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
                        {
                            if (dataEl.TryGetProperty("token", out var tokEl) && tokEl.ValueKind == JsonValueKind.String)
                            {
                                var key = (tokEl.GetString() ?? "").Trim();
                                if (VerifyCryptographicToken(key, machineId, out var p3, out var e))
                                    return key;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // The timestamp is set before the request, so a failed or empty portal reply also waits
        // two minutes before the next try.
        if (DateTime.UtcNow - _lastPortalCheckUtc >= TimeSpan.FromMinutes(2))
        {
            _lastPortalCheckUtc = DateTime.UtcNow;
            var fetched = TryFetchPortalToken(machineId, null);
            if (!string.IsNullOrEmpty(fetched) && VerifyCryptographicToken(fetched, machineId, out var p4, out var er))
                return fetched;
        }

        return null;
    }

    /// <summary>
    /// POSTs {machineId, licenseKey?} as JSON and waits synchronously, bounded by the shared
    /// client's 4-second timeout. It returns the trimmed token only when the status is a success
    /// and the JSON has ok:true plus a string token. Any error returns null, and the token is not
    /// verified here.
    /// </summary>
    public static string TryFetchPortalToken(string machineId, string licenseKey)
    {
        try
        {
            var reqObj = new JsonObject { ["machineId"] = machineId ?? "" };
            if (!string.IsNullOrWhiteSpace(licenseKey)) reqObj["licenseKey"] = licenseKey.Trim();

            using var content = new StringContent(reqObj.ToJsonString(), Encoding.UTF8, "application/json");
            // The calling thread blocks here; callers in CheckLicense and Activate hold _lock
            // during the wait.
            using var response = PortalHttp.PostAsync(PortalResolveUrl, content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return null;

            var respJson = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var respDoc = JsonDocument.Parse(respJson);
            if (respDoc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                if (respDoc.RootElement.TryGetProperty("token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String)
                    return tokenEl.GetString()?.Trim();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Each call can return early at several points. A clock rollback without a recoverable token
    /// returns CLOCK_TAMPERING. A valid stored, cached or portal token returns LICENSED. A token
    /// that fails every attempt turns activation off and returns an error. Otherwise the trial
    /// figures decide between TRIAL_ACTIVE, TRIAL_EXPIRED_DAYS and TRIAL_EXPIRED_INVOICES.
    /// </summary>
    public LicenseCheckResult CheckLicense(KsaRestaurantPos.Wpf.Services.Database.DatabaseService dbService)
    {
        lock (_lock)
        {
            var machineId = MachineId;
            var now = DateTime.UtcNow;

            // 0a. Detect system clock rollback; only a verified stored license can bypass it
            if (!_state.IsActivated && now < (_state.LastSeenDate - TimeSpan.FromHours(2)))
            {
                // In trial state, a clock more than two hours behind LastSeenDate counts as
                // rollback. For example, if the terminal was last seen at 10:00, 07:30 is a
                // rollback and 08:30 is not. Only a recovered token that verifies lets the check
                // continue.
                var recoveredToken = TryRecoverStoredOrPortalToken(dbService, machineId);
                if (!string.IsNullOrEmpty(recoveredToken) && VerifyCryptographicToken(recoveredToken, machineId, out var p, out var e))
                {
                    _state.IsActivated = true;
                    _state.LicenseToken = recoveredToken;
                    _state.Payload = p;
                    // ??= keeps an earlier activation time if one is stored.
                    _state.ActivatedAt ??= now;
                    _state.LastSeenDate = now;
                    _state.MachineId = machineId;
                    SaveState();
                    PersistTokenToBackups(recoveredToken, dbService, machineId);
                }
                else
                {
                    return BuildResult(false, true, "expired", "CLOCK_TAMPERING", 0, 0, 0, machineId, "System clock rollback detected. Please restore correct system time or re-activate.");
                }
            }

            // 0b. Update LastSeenDate (Time Tamper Protection)
            if (_state.IsActivated || now > _state.LastSeenDate)
            {
                // In trial state LastSeenDate only moves forward, acting as a high-water mark;
                // once activated it simply follows the clock.
                _state.LastSeenDate = now;
            }

            // Save state periodically to prevent hot-path I/O bottleneck
            if ((now - _lastStateSavedUtc) >= TimeSpan.FromMinutes(15))
            {
                // Between saves the new LastSeenDate exists only in memory, so up to 15 minutes of
                // it can be lost if the process ends.
                SaveState();
                _lastStateSavedUtc = now;
            }

            // 1. Verify State is not already Activated; attempt recovery with portal/backup token
            if (!_state.IsActivated || string.IsNullOrEmpty(_state.LicenseToken))
            {
                // Also runs when IsActivated is set but the token is empty.
                var recoveredToken = TryRecoverStoredOrPortalToken(dbService, machineId);
                if (!string.IsNullOrEmpty(recoveredToken) &&
                    VerifyCryptographicToken(recoveredToken, machineId, out var recoveredPayload, out _))
                {
                    _state.IsActivated = true;
                    _state.LicenseToken = recoveredToken;
                    _state.Payload = recoveredPayload;
                    if (!string.IsNullOrWhiteSpace(recoveredPayload?.Mode))
                        _state.TrialMode = recoveredPayload!.Mode;
                    _state.ActivatedAt ??= now;
                    _state.MachineId = machineId;
                    SaveState();
                    PersistTokenToBackups(recoveredToken, dbService, machineId);
                }
            }

            if (_state.IsActivated && !string.IsNullOrEmpty(_state.LicenseToken))
            {
                // Hot path: skip Ed25519 when key unchanged and verified recently
                LicensePayload payload = null;
                string err = null;
                bool ok;
                // A cache hit skips the signature, status, node and expiry checks. An expiry
                // passed inside the ten-minute window is caught at the next full verification.
                if (_cachedVerifiedPayload != null &&
                    string.Equals(_cachedVerifiedToken, _state.LicenseToken, StringComparison.Ordinal) &&
                    (now - _lastTokenVerifiedUtc) < TimeSpan.FromMinutes(10))
                {
                    payload = _cachedVerifiedPayload;
                    ok = true;
                }
                else
                {
                    ok = VerifyCryptographicToken(_state.LicenseToken, machineId, out payload, out err);
                    if (ok && payload != null)
                    {
                        _cachedVerifiedPayload = payload;
                        _cachedVerifiedToken = _state.LicenseToken;
                        _lastTokenVerifiedUtc = now;
                        // Each full verification also refreshes the token backups and the database
                        // copy.
                        PersistTokenToBackups(_state.LicenseToken, dbService, machineId);
                    }
                }

                if (ok)
                {
                    // For a licensed terminal the invoice count is informational, and 999999
                    // stands in for unlimited invoices left.
                    var invoices = dbService?.GetCachedInvoiceCount() ?? 0;
                    var daysLeft = CalculateDaysLeft(payload, 9999);
                    var nameOrCustomer = string.IsNullOrWhiteSpace(payload?.ClientName) ? (string.IsNullOrWhiteSpace(payload?.CustomerId) ? "Commercial" : payload.CustomerId) : payload.ClientName;
                    return BuildResult(true, false, "active", "LICENSED", daysLeft, 999999, invoices, machineId, "Active Cryptographic License for " + nameOrCustomer);
                }
                
                // Cached token invalid — try portal once
                var fetchedToken = TryFetchPortalToken(machineId, null);
                // Reached only when the stored token fails full verification; this portal call is
                // not throttled.
                if (!string.IsNullOrEmpty(fetchedToken) &&
                    VerifyCryptographicToken(fetchedToken, machineId, out var freshPayload, out _))
                {
                    _state.IsActivated = true;
                    _state.LicenseToken = fetchedToken;
                    _state.Payload = freshPayload;
                    _cachedVerifiedPayload = freshPayload;
                    _cachedVerifiedToken = fetchedToken;
                    _lastTokenVerifiedUtc = now;
                    SaveState();
                    PersistTokenToBackups(fetchedToken, dbService, machineId);
                    var invoices2 = dbService?.GetCachedInvoiceCount() ?? 0;
                    var days2 = CalculateDaysLeft(freshPayload, 9999);
                    var nm = string.IsNullOrWhiteSpace(freshPayload?.ClientName) ? (string.IsNullOrWhiteSpace(freshPayload?.CustomerId) ? "Commercial" : freshPayload.CustomerId) : freshPayload.ClientName;
                    return BuildResult(true, false, "active", "LICENSED", days2, 999999, invoices2, machineId, "Active Cryptographic License for " + nm);
                }
                // Clears the cache and falls back to trial state. The reason is always
                // HARDWARE_MISMATCH, while err carries the real failure message.
                _cachedVerifiedPayload = null;
                _cachedVerifiedToken = null;
                _state.IsActivated = false;
                SaveState();
                _lastStateSavedUtc = now;
                return BuildResult(false, true, "expired", "HARDWARE_MISMATCH", 0, 0, 0, machineId, "Stored license validation failed: " + err);
            }

            // 3. Check Time Trial Limits
            // Safety floor: never allow weaker evaluation than policy
            if (_state.MaxInvoices < 1000)
                _state.MaxInvoices = 1000;
            // Together with the invoice check above, this raises stored limits below 1000 invoices
            // or 15 days to those values; larger values are kept.
            if (_state.MaxDays < 15)
                _state.MaxDays = 15;

            // Merges all three anchors without writing, so an older install date or a higher peak
            // from elsewhere applies before counting.
            SyncTrialAnchor(dbService, writeBack: false);

            int currentInvoices = dbService?.GetInvoiceCount() ?? 0;

            // Baseline for existing databases: first run only counts NEW invoices.
            int deltaInvoices = currentInvoices - _state.InvoiceCountBaseline;
            // For example, with a baseline of 40, a database count of 100 gives 60 used. A count
            // of 10 after a reset gives -30, which is clamped to 0.
            if (deltaInvoices < 0) deltaInvoices = 0; // DB reset / folder recreated
            // The peak never decreases. For example, with a peak of 950, deleting invoices so that
            // delta becomes 900 still leaves 950 counted.
            var anchorChanged = deltaInvoices > _state.PeakInvoicesUsed;
            if (anchorChanged)
            {
                _state.PeakInvoicesUsed = deltaInvoices;
            }

            // Prefer file-based peak to avoid DB lag/corruption races and skipping 950->1001
            int effectiveInvoicesUsed = _state.PeakInvoicesUsed;

            // State and every anchor are written only when a new peak appears, which keeps routine
            // checks free of writes.
            if (anchorChanged)
            {
                SaveState();
                SyncTrialAnchor(dbService, writeBack: true);
            }

            // Counts whole elapsed days. For example, 14.9 days since install gives 14 used and 1
            // left, and exactly 15 days expires the trial. An install date in the future gives 0.
            int daysUsed = (int)Math.Floor((now - _state.InstallDate).TotalDays);
            if (daysUsed < 0) daysUsed = 0;

            int daysLeftTrial = Math.Max(0, _state.MaxDays - daysUsed);

            int invoicesLeft = Math.Max(0, _state.MaxInvoices - effectiveInvoicesUsed);

            // Days are checked first, so a trial that has run out of both days and invoices
            // reports TRIAL_EXPIRED_DAYS.
            if (daysUsed >= _state.MaxDays)
            {
                return BuildResult(false, true, "expired", "TRIAL_EXPIRED_DAYS", 0, invoicesLeft, effectiveInvoicesUsed, machineId,
                    $"Evaluation trial period of {_state.MaxDays} days has expired ({daysUsed} days elapsed). Activation required to proceed.");
            }

            if (effectiveInvoicesUsed >= _state.MaxInvoices)
            {
                return BuildResult(false, true, "expired", "TRIAL_EXPIRED_INVOICES", daysLeftTrial, 0, effectiveInvoicesUsed, machineId,
                    $"Evaluation limit of {_state.MaxInvoices} invoices reached ({effectiveInvoicesUsed}/{_state.MaxInvoices} used). Activation required to proceed.");
            }

            return BuildResult(true, true, "trial", "TRIAL_ACTIVE", daysLeftTrial, invoicesLeft, effectiveInvoicesUsed, machineId,
                $"Trial active: {daysLeftTrial} days remaining | {invoicesLeft} invoices remaining ({effectiveInvoicesUsed}/{_state.MaxInvoices} used).");
        }
    }

    /// <summary>
    /// Accepts either a full signed token or a short key. Blank or dot-less input is sent to the
    /// portal as licenseKey; if the portal returns nothing, the original text fails verification as
    /// malformed. On success it updates state, primes the verification cache, saves, copies the
    /// token to the backups and database, and then fills in company details. On failure the state
    /// is left untouched.
    /// </summary>
    public (bool Success, string Message) Activate(string token, KsaRestaurantPos.Wpf.Services.Database.DatabaseService dbService = null)
    {
        lock (_lock)
        {
            var machineId = MachineId;
            var cleanToken = (token ?? "").Trim();

            // Resolve via portal when user pastes short key (not an Ed25519 JWT)
            if (string.IsNullOrWhiteSpace(cleanToken) || !cleanToken.Contains('.'))
            {
                var fetched = TryFetchPortalToken(machineId, cleanToken);
                if (!string.IsNullOrWhiteSpace(fetched))
                    cleanToken = fetched;
            }

            if (!VerifyCryptographicToken(cleanToken, machineId, out var payload, out var error))
            {
                return (false, "Activation failed: " + error);
            }

            _state.IsActivated = true;
            _state.LicenseToken = cleanToken;
            _state.Payload = payload;
            _cachedVerifiedPayload = payload;
            _cachedVerifiedToken = cleanToken;
            _lastTokenVerifiedUtc = DateTime.UtcNow;
            // From here on the trial mode follows the licensed mode, so it persists if activation
            // is later lost.
            if (!string.IsNullOrWhiteSpace(payload?.Mode))
                _state.TrialMode = payload.Mode;
            _state.ActivatedAt = DateTime.UtcNow;
            _state.LastSeenDate = DateTime.UtcNow;
            _state.MachineId = machineId;
            SaveState();
            PersistTokenToBackups(cleanToken, dbService, machineId);

            var displayName = string.IsNullOrWhiteSpace(payload?.ClientName) ? (string.IsNullOrWhiteSpace(payload?.CustomerId) ? "Commercial Terminal" : payload.CustomerId) : payload.ClientName;
            var days = CalculateDaysLeft(payload, 9999);

            // Errors while filling company details do not undo the activation.
            try { dbService?.EnsureCompanyDetailsFromLicense(displayName); } catch { }

            return (true, $"Terminal activated successfully for '{displayName}' ({days} days remaining) with authentic license!");
        }
    }

    /// <summary>
    /// Switches trial business mode and re-verifies/enforces limits.
    /// </summary>
    public LicenseCheckResult SetTrialMode(string mode, KsaRestaurantPos.Wpf.Services.Database.DatabaseService dbService)
    {
        // Turns activation off when the stored token is missing or no longer verifies. It then
        // sets the trial mode and overwrites the stored payload's Mode, which GetActiveMode
        // prefers while activated. It writes state, anchors and the app settings' "mode", then
        // returns a fresh CheckLicense result. That nested call re-enters _lock, which Monitor
        // allows on the same thread.
        lock (_lock)
        {
            var cleanMode = string.IsNullOrWhiteSpace(mode) ? "restaurant" : mode.Trim();

            // Revert premium status to restore trial limit
            if (!_state.IsActivated || string.IsNullOrEmpty(_state.LicenseToken) ||
                !VerifyCryptographicToken(_state.LicenseToken, MachineId, out var token, out var error))
            {
                _state.IsActivated = false;
            }

            // Update stored trial business mode configuration
            _state.TrialMode = cleanMode;
            if (_state.IsActivated || DateTime.UtcNow > _state.LastSeenDate)
            {
                _state.LastSeenDate = DateTime.UtcNow;
            }
            if (_state.Payload != null)
            {
                _state.Payload.Mode = cleanMode;
            }

            SaveState();
            SyncTrialAnchor(dbService, writeBack: true);

            // Persist to database settings for the renderer
            try
            {
                if (dbService != null)
                {
                    var curr = dbService.GetDoc("settings", "app");
                    JsonObject settingsJson = new JsonObject();
                    // GetBoolean throws when "exists" is not a boolean; the outer catch then skips
                    // the settings update.
                    if (curr.HasValue && curr.Value.TryGetProperty("exists", out var excEl) && excEl.GetBoolean() &&
                        curr.Value.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
                    {
                        // Keeps every existing app setting and replaces only "mode".
                        settingsJson = JsonNode.Parse(dataEl.GetRawText()) as JsonObject ?? new JsonObject();
                    }
                    settingsJson["mode"] = cleanMode;
                    dbService.PutDoc("settings", "app", settingsJson.ToJsonString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), throwOnError: false);
                }
            }
            catch { }

            // Re-run full check to enforce class limits immediately
            return CheckLicense(dbService);
        }
    }

    /// <summary>
    /// Clears the token, payload, activation time and cache, deletes both backup files, and saves.
    /// The trial anchors are not touched, so the install date and peak invoices remain.
    /// </summary>
    public void Deactivate()
    {
        lock (_lock)
        {
            _state.IsActivated = false;
            _state.LicenseToken = null;
            _state.Payload = null;
            _state.ActivatedAt = null;
            _cachedVerifiedPayload = null;
            _cachedVerifiedToken = null;
            try { if (File.Exists(_tokenBackupPath)) File.Delete(_tokenBackupPath); } catch { }
            try { if (File.Exists(_machineTokenBackupPath)) File.Delete(_machineTokenBackupPath); } catch { }
            SaveState();
        }
    }

    /// <summary>
    /// Matching is case-insensitive and several aliases share a label. An unknown mode has its
    /// first character upper-cased: "bakery" becomes "Bakery" and "x" becomes "X".
    /// </summary>
    public static string GetModeLabel(string mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return "Restaurant POS";
        var key = mode.Trim().ToLowerInvariant();
        switch (key)
        {
            case "restaurant": return "Restaurant POS";
            case "retail": case "pos": case "supermarket": return "Retail POS";
            case "carwash": return "Car Wash & Workshop";
            case "cloud_kitchen": case "cloudkitchen": return "Cloud Kitchen";
            case "rentals": return "Rentals & Fleet";
            case "jewellery": case "gold": return "Gold & Jewellery";
            case "tailoring": return "Tailoring & Boutique";
            case "manufacturing": return "Manufacturing";
            case "inventory": return "Inventory & Stock";
            case "trading": case "trading_pos":
            case "inventory_accounts": case "inventoryaccounts": return "Inventory & Accounts";
            case "basic_accounting": return "Basic Accounting";
            case "accounts": return "Accounts & Financials";
            case "hotel": case "rooms": return "Hotel & Facilities";
            default:
                var trimmed = mode.Trim();
                return trimmed.Length <= 1 ? trimmed.ToUpperInvariant() : char.ToUpperInvariant(trimmed[0]) + trimmed.Substring(1);
        }
    }

    /// <summary>
    /// Priority order: the payload mode while activated, then the trial mode, then any stored
    /// payload mode, then "restaurant". The result is always trimmed and lower-cased.
    /// </summary>
    public string GetActiveMode()
    {
        lock (_lock)
        {
            var payload = _state.Payload;
            if (_state.IsActivated && payload != null && !string.IsNullOrWhiteSpace(payload.Mode))
            {
                return payload.Mode.Trim().ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(_state.TrialMode))
            {
                return _state.TrialMode.Trim().ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(payload?.Mode))
            {
                return payload.Mode.Trim().ToLowerInvariant();
            }
            return "restaurant";
        }
    }

    public string GetModeDisplayLabel() => GetModeLabel(GetActiveMode());

    /// <summary>
    /// Builds every result from its arguments plus the current state. The mode comes from TrialMode
    /// for a trial or when the payload has no mode, and from payload.Mode otherwise; it is not
    /// lower-cased here. The feature flags compare this mode with exact, case-sensitive strings.
    /// </summary>
    private LicenseCheckResult BuildResult(bool valid, bool trial, string status, string reason, int daysLeft, int invoicesLeft, int invoicesUsed, string machineId, string message)
    {
        var payload = _state.Payload;
        var mode = trial || string.IsNullOrWhiteSpace(payload?.Mode)
            ? (string.IsNullOrWhiteSpace(_state.TrialMode) ? (payload?.Mode ?? "restaurant") : _state.TrialMode)
            : payload.Mode;
        var modeLabel = GetModeLabel(mode);
        // An empty or missing addon list falls back to a single default addon.
        var addons = payload?.Addons != null && payload.Addons.Length != 0 ? payload.Addons : new[] { "advanced_accounting" };

        // For a licensed result, the days are recomputed from the payload expiry, with daysLeft
        // used only when there is no expiry.
        var finalDays = payload != null && !trial ? CalculateDaysLeft(payload, daysLeft) : daysLeft;
        
        // Without a LicenseId, the id is "LIC-" plus the machine id with its prefix removed.
        var licenseId = payload?.LicenseId ?? "LIC-" + machineId.Replace("ZALREVO-", "");
        
        return new LicenseCheckResult
        {
            Valid = valid,
            Trial = trial,
            Status = status,
            Reason = reason,
            DaysLeft = finalDays,
            InvoicesLeft = invoicesLeft,
            InvoicesUsed = invoicesUsed,
            MaxInvoices = _state.MaxInvoices,
            MaxDays = _state.MaxDays,
            MachineId = machineId,
            KeyFingerprint = "ZALREVO-KSA-2026-DPAPI",
            Message = message,
            ActiveMode = mode,
            ModeLabel = modeLabel,
            Features = new
            {
                mode,
                baseLabel = modeLabel,
                label = modeLabel + " + Advanced Accounting",
                addons,
                addonLabels = new[] { "Advanced Accounting" },
                nav = new[]
                {
                    "dashboard", "quotations", "salesOrder", "deliveryNote", "sales", "salesReturn", 
                    "rfq", "purchaseOrder", "goodsEntryNote", "purchase", "expenses", "purchaseReturn", 
                    "stockEntry", "stockAdjust", "godownTransfer", "godowns", "godownStock", "damaged", "serialSearch", "pendingReceives", 
                    "items", "itemGroups", "customers", "suppliers", "ledgers", "groups", "receipts", "payments", "reports", "zatcaDashboard", 
                    "barcodeDesigner", "invoiceDesigner", "sectionDesigner", "importExport", "branches", "users", "roles", "settings", "itemFields",
                    "newOrder", "editOrder", "pos", "mobilePos", "payBills", "dayReport", "waiter", "waiters", "tables", "kitchen",
                    "orderHistory", "kitchens", "utensils", "chefs", "attendance", "kitchenTransfer", "events", "myDeliveries", "deliveryPersons",
                    "avCRCT", "avCPAY", "avBRCT", "avBPAY", "avCONT", "avJRNL", "avDBN", "avCRN", "bankRecon", "bankImport", "voucherPosting", "ledgerExport"
                },
                flags = new Dictionary<string, bool>
                {
                    { "restaurant", mode == "restaurant" },
                    { "pos", true },
                    { "tables", mode == "restaurant" },
                    { "kitchen", mode == "restaurant" || mode == "cloudKitchen" },
                    { "advancedAccounting", true },
                    { "cloudKitchen", mode == "cloudKitchen" },
                    { "manufacturing", mode == "manufacturing" },
                    { "gold", mode == "gold" },
                    { "rooms", mode == "hotel" || mode == "rooms" },
                    { "carwash", mode == "carwash" },
                    { "rentals", mode == "rentals" },
                    { "tailoring", mode == "tailoring" }
                }
            },
            Payload = new
            {
                mode,
                addons,
                type = trial ? "evaluation" : (payload?.ExpiresAt > 0 ? "subscription" : (payload?.Type ?? "perpetual")),
                status,
                licenseId,
                daysRemaining = finalDays,
                invoicesRemaining = invoicesLeft,
                invoicesUsed,
                maxInvoices = _state.MaxInvoices,
                maxDays = _state.MaxDays,
                issuedAt = payload?.IssuedAt > 0 ? payload.IssuedAt : new DateTimeOffset(_state.InstallDate).ToUnixTimeMilliseconds(),
                expiresAt = trial ? new DateTimeOffset(_state.InstallDate.AddDays(_state.MaxDays)).ToUnixTimeMilliseconds() : (payload?.ExpiresAt > 0 ? payload.ExpiresAt : (long?)null)
            }
        };
    }

    /// <summary>
    /// The three trial figures mirrored outside the state file, so deleting the state file does not
    /// restart the trial.
    /// </summary>
    private sealed class TrialAnchorData
    {
        public DateTime InstallDate { get; set; }
        public DateTime LastSeenDate { get; set; }
        public int PeakInvoicesUsed { get; set; }
    }

    /// <summary>
    /// Tries three sources in order: decrypt the state file; otherwise rebuild an activated state
    /// from a token backup that verifies; otherwise create a new trial state. Both rebuilt states
    /// are written to disk straight away.
    /// </summary>
    private LicenseState LoadState()
    {
        try
        {
            if (File.Exists(_licenseFilePath))
            {
                var protectedData = File.ReadAllBytes(_licenseFilePath);
                var unprotected = ProtectedData.Unprotect(protectedData, GetEntropy(), DataProtectionScope.CurrentUser);
                var jsonStr = Encoding.UTF8.GetString(unprotected);
                var state = JsonSerializer.Deserialize<LicenseState>(jsonStr);
                if (state != null)
                {
                    return state;
                }
            }
        }
        catch { }

        // Recover silently if file missing/corrupt but token backups exist & verify cryptographically
        foreach (var path in new[] { _tokenBackupPath, _machineTokenBackupPath })
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var raw = File.ReadAllText(path, Encoding.UTF8).Trim();
                    if (VerifyCryptographicToken(raw, MachineId, out var p2, out var e2))
                    {
                        // The rebuilt state starts its trial clock at now. The constructor's
                        // SyncTrialAnchor then pulls in any older install date from the anchors.
                        var recovered = new LicenseState
                        {
                            IsActivated = true,
                            LicenseToken = raw,
                            Payload = p2,
                            TrialMode = !string.IsNullOrWhiteSpace(p2?.Mode) ? p2.Mode : "restaurant",
                            ActivatedAt = DateTime.UtcNow,
                            MachineId = MachineId,
                            InstallDate = DateTime.UtcNow,
                            LastSeenDate = DateTime.UtcNow,
                            MaxDays = 15,
                            MaxInvoices = 1000
                        };
                        // Persist recovered state back to license.dat
                        try
                        {
                            var recJson = JsonSerializer.Serialize(recovered);
                            var recProtected = ProtectedData.Protect(Encoding.UTF8.GetBytes(recJson), GetEntropy(), DataProtectionScope.CurrentUser);
                            File.WriteAllBytes(_licenseFilePath, recProtected);
                        }
                        catch { }
                        return recovered;
                    }
                }
            }
            catch { }
        }

        // Saved immediately, so the install date survives even if no later save happens.
        var fresh = new LicenseState
        {
            IsActivated = false,
            MachineId = MachineId,
            InstallDate = DateTime.UtcNow,
            LastSeenDate = DateTime.UtcNow,
            MaxDays = 15,
            MaxInvoices = 1000
        };

        // Create starting state clock
        try
        {
            var freshJson = JsonSerializer.Serialize(fresh);
            var freshProtected = ProtectedData.Protect(Encoding.UTF8.GetBytes(freshJson), GetEntropy(), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_licenseFilePath, freshProtected);
        }
        catch { }

        return fresh;
    }

    /// <summary>
    /// Adopts an install date only if it is earlier than the current one and later than the year
    /// 2001 mark, which filters out default DateTime values left by missing fields. LastSeenDate is
    /// adopted only in trial state, only if later, and only if no more than 24 hours ahead of now.
    /// Peak invoices take the larger value.
    /// </summary>
    private void MergeAnchorCandidate(TrialAnchorData cand)
    {
        if (cand == null) return;
        if (cand.InstallDate > DateTime.MinValue.AddYears(2000) && cand.InstallDate < _state.InstallDate)
        {
            _state.InstallDate = cand.InstallDate;
        }
        if (!_state.IsActivated && cand.LastSeenDate > _state.LastSeenDate)
        {
            if (cand.LastSeenDate <= DateTime.UtcNow.AddHours(24))
                _state.LastSeenDate = cand.LastSeenDate;
        }
        if (cand.PeakInvoicesUsed > _state.PeakInvoicesUsed)
        {
            _state.PeakInvoicesUsed = cand.PeakInvoicesUsed;
        }
    }

    /// <summary>
    /// Reads the machine file, then the registry value, then the database document, merging each
    /// into _state. A store that is missing or unreadable is skipped. With writeBack, the merged
    /// values are then written to all three stores, so each one catches up with the strictest
    /// figures.
    /// </summary>
    private void SyncTrialAnchor(KsaRestaurantPos.Wpf.Services.Database.DatabaseService dbService, bool writeBack)
    {
        // 1. Read machine-wide system file (CommonApplicationData = %ProgramData%)
        try
        {
            if (!string.IsNullOrEmpty(_machineAnchorPath) && File.Exists(_machineAnchorPath))
            {
                var protectedData = File.ReadAllBytes(_machineAnchorPath);
                var unprotected = ProtectedData.Unprotect(protectedData, GetEntropy(), DataProtectionScope.LocalMachine);
                var jsonStr = Encoding.UTF8.GetString(unprotected);
                var cand = JsonSerializer.Deserialize<TrialAnchorData>(jsonStr);
                MergeAnchorCandidate(cand);
            }
        }
        catch { }

        // 2. Read durable Registry anchor (HKEY_CURRENT_USER backing store)
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryAnchorKey);
            if (key?.GetValue(RegistryAnchorValue) is string val && !string.IsNullOrWhiteSpace(val))
            {
                var raw = Convert.FromBase64String(val);
                var unprotected = ProtectedData.Unprotect(raw, GetEntropy(), DataProtectionScope.CurrentUser);
                var jsonStr = Encoding.UTF8.GetString(unprotected);
                var cand = JsonSerializer.Deserialize<TrialAnchorData>(jsonStr);
                MergeAnchorCandidate(cand);
            }
        }
        catch { }

        // 3. Read database stored trial anchor
        try
        {
            if (dbService != null)
            {
                var docId = "trial_anchor_" + NormalizeNodeId(MachineId);
                var dbDoc = dbService.GetDoc("settings", docId);
                if (dbDoc.HasValue && dbDoc.Value.ValueKind == JsonValueKind.Object)
                {
                    if (dbDoc.Value.TryGetProperty("exists", out var existsEl) && existsEl.ValueKind == JsonValueKind.True)
                    {
                        if (dbDoc.Value.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
                        {
                            var cand = new TrialAnchorData();
                            // Millisecond values at or below 10^12 are ignored, leaving the
                            // candidate's default date, which MergeAnchorCandidate rejects.
                            if (dataEl.TryGetProperty("installMs", out var instEl) && instEl.TryGetInt64(out var instMs) && instMs > 1000000000000)
                                cand.InstallDate = DateTimeOffset.FromUnixTimeMilliseconds(instMs).UtcDateTime;
                            if (dataEl.TryGetProperty("lastSeenMs", out var lstEl) && lstEl.TryGetInt64(out var lstMs) && lstMs > 1000000000000)
                                cand.LastSeenDate = DateTimeOffset.FromUnixTimeMilliseconds(lstMs).UtcDateTime;
                            // Only a positive peak is taken; zero or a missing value leaves the
                            // candidate at 0, which never raises the state.
                            if (dataEl.TryGetProperty("peakInvoices", out var pkEl) && pkEl.TryGetInt32(out var pkInv) && pkInv > 0)
                                cand.PeakInvoicesUsed = pkInv;

                            MergeAnchorCandidate(cand);
                        }
                    }
                }
            }
        }
        catch { }

        if (!writeBack) return;

        // 4. Write back synchronized anchors
        var anchor = new TrialAnchorData
        {
            InstallDate = _state.InstallDate,
            LastSeenDate = _state.LastSeenDate,
            PeakInvoicesUsed = _state.PeakInvoicesUsed
        };

        var anchorJson = JsonSerializer.Serialize(anchor);
        var rawBytes = Encoding.UTF8.GetBytes(anchorJson);

        // Write to System-Wide %ProgramData%
        try
        {
            var machineProtected = ProtectedData.Protect(rawBytes, GetEntropy(), DataProtectionScope.LocalMachine);
            File.WriteAllBytes(_machineAnchorPath, machineProtected);
        }
        catch { }

        // Write to User-Scoped Registry
        try
        {
            var userProtected = ProtectedData.Protect(rawBytes, GetEntropy(), DataProtectionScope.CurrentUser);
            var b64 = Convert.ToBase64String(userProtected);
            using var key = Registry.CurrentUser.CreateSubKey(RegistryAnchorKey);
            key?.SetValue(RegistryAnchorValue, b64);
        }
        catch { }

        // Write to database
        try
        {
            if (dbService != null)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Uses the same document id as the read above, so the read and write stay paired
                // per machine.
                var docId = "trial_anchor_" + NormalizeNodeId(MachineId);
                var data = new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = docId,
                    ["installMs"] = new DateTimeOffset(_state.InstallDate).ToUnixTimeMilliseconds(),
                    ["lastSeenMs"] = new DateTimeOffset(_state.LastSeenDate).ToUnixTimeMilliseconds(),
                    ["peakInvoices"] = _state.PeakInvoicesUsed,
                    ["updatedAt"] = now
                };
                dbService.PutDoc("settings", docId, data.ToJsonString(), now, throwOnError: false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Overwrites the whole state file; a failed write is ignored and the previous file stays.
    /// </summary>
    private void SaveState()
    {
        try
        {
            var json = JsonSerializer.Serialize(_state);
            var rawBytes = Encoding.UTF8.GetBytes(json);
            var protected_ = ProtectedData.Protect(rawBytes, GetEntropy(), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_licenseFilePath, protected_);
        }
        catch { }
    }

    /// <summary>
    /// The same bytes must be used to protect and unprotect; changing them makes the existing state
    /// file and anchors unreadable.
    /// </summary>
    private static byte[] GetEntropy() => Encoding.UTF8.GetBytes("FenroDexKsaRestaurantSecurityEntropy2026");

    /// <summary>
    /// Keeps only ASCII letters and digits, lower-cased: "ABC-12_x" becomes "abc12x".
    /// </summary>
    public static string NormalizeNodeId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        var sb = new StringBuilder();
        var lower = id.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z'))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only the characters 0-9 and a-f after lower-casing: "G7-fA" becomes "7fa".
    /// </summary>
    public static string HexOnly(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        var sb = new StringBuilder();
        var lower = id.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts the URL-safe alphabet and restores padding. A length remainder of 2 gets "==" and 3
    /// gets "="; for example "YWI" becomes "YWI=". A remainder of 1 is left unchanged, so
    /// FromBase64String throws on it.
    /// </summary>
    public static byte[] Base64UrlDecode(string input)
    {
        var output = input.Replace('-', '+').Replace('_', '/');
        switch (output.Length % 4)
        {
            case 2: output += "=="; break;
            case 3: output += "="; break;
        }
        return Convert.FromBase64String(output);
    }

    // Shared HTTP client for portal calls (avoids socket exhaustion)
    private static readonly HttpClient PortalHttp = new() { Timeout = TimeSpan.FromSeconds(4) };
}
