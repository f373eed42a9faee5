using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using KsaRestaurantPos.Wpf.Services.License;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    /// <summary>
    /// The licence portal's address is fixed in LicenseService and its client follows the system proxy
    /// setting. Before any test runs, that setting is pointed at a listener on 127.0.0.1 that answers
    /// every request with 403 Forbidden, so the portal always refuses and no request leaves the machine
    /// (loopback addresses bypass the proxy, so the other tests' local servers are reached directly).
    /// </summary>
    internal static class RefusingLicensePortal
    {
        public static readonly ConcurrentQueue<string> Requests = new();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}") { BypassProxyOnLocal = true };
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using var client = listener.AcceptTcpClient();
                        using var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        Requests.Enqueue(reader.ReadLine() ?? "");
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(refusal, 0, refusal.Length);
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Off Windows, DPAPI (ProtectedData) and the registry are not available: LicenseService swallows
    /// their PlatformNotSupportedException, so license.dat, the %ProgramData% anchor and the registry
    /// anchor are never written and the state lives in memory, while the trial anchor in the database
    /// (settings/trial_anchor_&lt;machine&gt;) keeps the install date, last-seen time and invoice peak.
    /// </summary>
    [Collection("DatabaseService")]
    public class LicenseServiceTests
    {
        private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>A token for this machine whose signature is random bytes, not the licensor's.</summary>
        private static string ForgedToken(string machineId)
        {
            var payload = B64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { nodeId = machineId, clientName = "Forged Cafe", mode = "retail", status = "active", type = "perpetual" })));
            var signature = new byte[64];
            new Random(1).NextBytes(signature);
            return payload + "." + B64Url(signature);
        }

        private static void AssertTrialActive(LicenseCheckResult r)
        {
            Assert.True(r.Valid);
            Assert.True(r.Trial);
            Assert.Equal("trial", r.Status);
            Assert.Equal("TRIAL_ACTIVE", r.Reason);
        }

        [Fact]
        public void CheckLicense_fresh_install_is_a_trial_whose_invoice_allowance_stored_sales_use_up_database_anchor_standing_in_for_dpapi()
        {
            using var store = new TestStore("Sqlite");
            var license = new LicenseService();

            var fresh = license.CheckLicense(store.Db);
            AssertTrialActive(fresh);
            Assert.Equal((15, 1000, 0), (fresh.DaysLeft, fresh.InvoicesLeft, fresh.InvoicesUsed));

            for (int i = 1; i <= 3; i++)
                store.Db.PutDoc("vouchers", "sal-" + i, JsonSerializer.Serialize(new { id = "sal-" + i, type = "SAL", no = $"MAIN/SAL/{i:0000}", total = 57.5 }));
            store.Db.PutDoc("vouchers", "pur-1", JsonSerializer.Serialize(new { id = "pur-1", type = "PUR", no = "MAIN/PUR/0001" }));

            var used = license.CheckLicense(store.Db);
            AssertTrialActive(used);
            Assert.Equal((15, 997, 3), (used.DaysLeft, used.InvoicesLeft, used.InvoicesUsed));
            var anchor = store.Db.GetDoc("settings", "trial_anchor_" + LicenseService.NormalizeNodeId(license.MachineId))!.Value;
            Assert.Equal(3, anchor.GetProperty("data").GetProperty("peakInvoices").GetInt32());
        }

        [Theory]
        [InlineData("installMs", -16 * 24, "TRIAL_EXPIRED_DAYS")]
        [InlineData("peakInvoices", 1000, "TRIAL_EXPIRED_INVOICES")]
        [InlineData("lastSeenMs", 10, "CLOCK_TAMPERING")]
        public void CheckLicense_reads_an_earlier_runs_database_anchor_standing_in_for_dpapi_and_registry_and_expires(string field, int value, string reason)
        {
            using var store = new TestStore("Sqlite");
            var license = new LicenseService();
            var id = "trial_anchor_" + LicenseService.NormalizeNodeId(license.MachineId);
            // The earlier run installed 16 days ago, used the whole allowance, or saw a clock 10 hours ahead of today's.
            JsonNode v = field == "peakInvoices" ? value : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + value * 3_600_000L;
            store.Db.PutDoc("settings", id, new JsonObject { ["id"] = id, [field] = v }.ToJsonString());

            license.CheckLicense(store.Db);
            var r = license.CheckLicense(store.Db);

            Assert.False(r.Valid);
            Assert.Equal("expired", r.Status);
            Assert.Equal(reason, r.Reason);
        }

        [Theory]
        [InlineData("forged")]
        [InlineData("altered")]
        [InlineData("key")]
        public void Activate_refuses_forged_or_altered_tokens_and_keys_the_portal_refuses_leaving_the_trial(string kind)
        {
            using var store = new TestStore("Sqlite");
            var license = new LicenseService();
            var forged = ForgedToken(license.MachineId);
            var (input, expected) = kind switch
            {
                "forged" => (forged, "Cryptographic signature verification failed"),
                "altered" => (forged.Substring(0, forged.LastIndexOf('.') + 1) + "#signature*", "Invalid license signature encoding"),
                _ => ("FDX-7K2M-Q9PL-4WRT", "Malformed license token format")
            };
            int portalRequests = RefusingLicensePortal.Requests.Count;

            var (ok, message) = license.Activate(input, store.Db);

            Assert.False(ok);
            Assert.StartsWith("Activation failed: " + expected, message);
            if (kind == "key") Assert.Contains(RefusingLicensePortal.Requests.Skip(portalRequests), q => q.StartsWith("CONNECT license-portal.example:443 "));
            Assert.False(File.Exists(Path.Combine(store.Folder, "data", "FenroDexRestaurant", "activated-token.txt")));
            var r = license.CheckLicense(store.Db);
            AssertTrialActive(r);
            Assert.Equal("restaurant", r.ActiveMode);
        }

        [Fact]
        public void SetTrialMode_switches_the_trial_mode_and_stores_it_for_the_page()
        {
            using var store = new TestStore("Sqlite");
            var license = new LicenseService();

            var r = license.SetTrialMode("retail", store.Db);

            AssertTrialActive(r);
            Assert.Equal(("retail", "Retail POS"), (r.ActiveMode, r.ModeLabel));
            Assert.Equal("retail", license.GetActiveMode());
            Assert.Equal("retail", store.Db.GetDoc("settings", "app")!.Value.GetProperty("data").GetProperty("mode").GetString());
        }

        [Fact]
        public void Deactivate_returns_to_the_trial_and_removes_the_stored_token_which_a_forged_one_never_passes()
        {
            using var store = new TestStore("Sqlite");
            var license = new LicenseService();
            var backup = Path.Combine(store.Folder, "data", "FenroDexRestaurant", "activated-token.txt");
            File.WriteAllText(backup, ForgedToken(license.MachineId));
            Directory.CreateDirectory(Path.Combine(store.Folder, "config", "fenrodex"));
            File.WriteAllText(Path.Combine(store.Folder, "config", "fenrodex", "license.json"), JsonSerializer.Serialize(new { token = ForgedToken(license.MachineId) }));

            AssertTrialActive(license.CheckLicense(store.Db));
            license.Deactivate();

            Assert.False(File.Exists(backup));
            AssertTrialActive(license.CheckLicense(store.Db));
        }
    }
}
