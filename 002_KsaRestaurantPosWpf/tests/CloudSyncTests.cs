using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using KsaRestaurantPos.Stubs;
using KsaRestaurantPos.Wpf.Services.Database;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    /// <summary>
    /// DatabaseService's cloud sync jobs against the stand-in endpoint in stubs/CloudSyncServer.cs.
    /// "Another terminal" writes straight to the endpoint, the way a second till's client does.
    /// </summary>
    [Collection("DatabaseService")]
    public class CloudSyncTests
    {
        const string Key = "till-key";
        static readonly HttpClient Http = new HttpClient();

        static DatabaseService Connect(TestStore s, CloudSyncServer server, string key = Key)
        {
            s.Db.Config.AwsSyncEnabled = true;
            s.Db.Config.AwsLambdaUrl = server.Url;
            s.Db.Config.AwsApiKey = key;
            return s.Db;
        }

        // Strictly later than anything stamped before, as a fresh local edit is.
        static long Now() { Thread.Sleep(3); return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        static void Put(DatabaseService db, string col, string id, object data) =>
            db.PutDoc(col, id, JsonSerializer.Serialize(data), Now(), skipAwsPush: true);

        static bool Exists(DatabaseService db, string col, string id) => db.GetDoc(col, id)!.Value.GetProperty("exists").GetBoolean();

        static object Set(string col, string id, object data) => new { op = "set", collection = col, id, data, options = new { merge = true, at = Now() } };

        /// <summary>Posts one op to the endpoint as another terminal and returns its result.</summary>
        static async Task<JsonElement> Terminal(CloudSyncServer server, object op)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, server.Url + "/api/db") { Content = new StringContent(JsonSerializer.Serialize(op), Encoding.UTF8, "application/json") };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key);
            using var resp = await Http.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("result").Clone();
        }

        static async Task<JsonElement[]> ServerDocs(CloudSyncServer server, string col) =>
            (await Terminal(server, new { op = "query", collection = col })).EnumerateArray().ToArray();

        static async Task<bool> Eventually(Func<Task<bool>> check)
        {
            for (int i = 0; i < 50; i++)
            {
                if (await check()) return true;
                await Task.Delay(100);
            }
            return false;
        }

        [Fact]
        public async Task EndpointTestAcceptsTheKeyAndRefusesAWrongOne()
        {
            using var server = new CloudSyncServer(Key);
            Assert.True((await DbConfig.TestAwsLambdaAsync(server.Url, Key)).success);
            var wrong = await DbConfig.TestAwsLambdaAsync(server.Url, "other-key");
            Assert.False(wrong.success);
            Assert.Contains("401", wrong.message);
        }

        [Fact]
        public async Task PutDocAndDeleteDocFollowToTheServer()
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore("Sqlite");
            var db = Connect(s, server);

            db.PutDoc("items", "itm_tea", JsonSerializer.Serialize(new { name = "Tea", price = 3 }), Now());
            Assert.True(await Eventually(async () => (await ServerDocs(server, "items")).Any(d => d.GetProperty("data").GetProperty("name").GetString() == "Tea")));

            db.DeleteDoc("items", "itm_tea");
            Assert.True(await Eventually(async () => (await ServerDocs(server, "items")).Single().TryGetProperty("deleted", out var d) && d.GetBoolean()));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public async Task FullSyncPushesLocalChangesAndPullsOtherTerminalsDocsAndDeletions(string engine)
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore(engine);
            var db = Connect(s, server);
            Put(db, "vouchers", "v1", new { type = "SAL", no = "MAIN/SAL/1" });
            Put(db, "items", "itm_old", new { name = "Old" });
            Assert.True((await db.SyncWithAwsLambdaAsync()).success);

            await Terminal(server, new { op = "batch", ops = new[] { Set("items", "itm_srv", new { name = "Karak" }), new { op = "delete", collection = "items", id = "itm_old" } } });
            Put(db, "items", "itm_mine", new { name = "Rice" });
            var r = await db.SyncWithAwsLambdaAsync(fullSync: true);

            Assert.True(r.success, r.message);
            Assert.Equal(1, r.pushed);
            Assert.Equal("Rice", (await ServerDocs(server, "items")).Single(d => d.GetProperty("id").GetString() == "itm_mine").GetProperty("data").GetProperty("name").GetString());
            Assert.Equal("Karak", db.GetDoc("items", "itm_srv")!.Value.GetProperty("data").GetProperty("name").GetString());
            Assert.False(Exists(db, "items", "itm_old"));
        }

        [Fact]
        public async Task SecondSyncSendsAndFetchesOnlyWhatChangedSinceTheCursor()
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore("Sqlite");
            var db = Connect(s, server);
            Put(db, "vouchers", "v1", new { type = "SAL", no = "MAIN/SAL/1" });
            Put(db, "vouchers", "v2", new { type = "SAL", no = "MAIN/SAL/2" });
            Assert.True((await db.SyncWithAwsLambdaAsync()).success);

            await Terminal(server, new { op = "batch", ops = new[] { Set("vouchers", "v_other", new { type = "SAL", no = "B2/SAL/7" }), new { op = "delete", collection = "vouchers", id = "v2" } } });
            Put(db, "items", "itm_mine", new { name = "Rice" });
            var r = await db.SyncWithAwsLambdaAsync();

            Assert.True(r.success, r.message);
            Assert.Equal(1, r.pushed);
            // The seeded menu, stamped before the cursor, stays local.
            Assert.Equal(new[] { "itm_mine" }, (await ServerDocs(server, "items")).Select(d => d.GetProperty("id").GetString()));
            Assert.True(Exists(db, "vouchers", "v_other"));
            Assert.False(Exists(db, "vouchers", "v2"));
        }

        [Fact]
        public async Task RefusedSyncReportsFailureAndKeepsLocalChangesForTheNextOne()
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore("Sqlite");
            var db = Connect(s, server);
            Put(db, "vouchers", "v1", new { type = "SAL", no = "MAIN/SAL/1" });
            Assert.True((await db.SyncWithAwsLambdaAsync()).success);

            Put(db, "items", "itm_mine", new { name = "Rice" });
            db.Config.AwsApiKey = "other-key";
            var refused = await db.SyncWithAwsLambdaAsync();
            Assert.False(refused.success);
            Assert.Contains("401", refused.message);

            db.Config.AwsApiKey = Key;
            var r = await db.SyncWithAwsLambdaAsync();
            Assert.True(r.success, r.message);
            Assert.Equal(1, r.pushed);
            Assert.Single(await ServerDocs(server, "items"));
        }

        [Fact]
        public async Task SyncPushesLocalEditsWhileTheStoreHasNoVouchers()
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore("Sqlite");
            var db = Connect(s, server);
            Assert.True((await db.SyncWithAwsLambdaAsync()).success);

            Put(db, "items", "itm_mine", new { name = "Rice" });
            var r = await db.SyncWithAwsLambdaAsync();
            Assert.True(r.success, r.message);
            Assert.Equal(1, r.pushed);
            Assert.Equal(new[] { "itm_mine" }, (await ServerDocs(server, "items")).Select(d => d.GetProperty("id").GetString()));
        }

        [Fact]
        public async Task SyncMovesChangesBeyondOnePage()
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore("Sqlite");
            var db = Connect(s, server);
            Put(db, "vouchers", "v1", new { type = "SAL", no = "MAIN/SAL/1" });
            Assert.True((await db.SyncWithAwsLambdaAsync()).success);

            // More local edits than one upload scan (400) and more remote voucher changes than one
            // page (500), all stamped before the sync starts.
            long stamp = Now();
            for (int i = 0; i < 401; i++) db.PutDoc("items", "itm_" + i, "{\"name\":\"x\"}", stamp + i, skipAwsPush: true);
            await Terminal(server, new { op = "batch", ops = Enumerable.Range(0, 501).Select(i => new { op = "set", collection = "vouchers", id = "rv_" + i, data = new { type = "SAL" }, options = new { merge = true, at = stamp + i } }).ToArray() });
            Thread.Sleep(510);

            var first = await db.SyncWithAwsLambdaAsync();
            var second = await db.SyncWithAwsLambdaAsync();
            Assert.True(first.success && second.success, second.message);
            Assert.Equal(401, first.pushed + second.pushed);
            Assert.True(Exists(db, "vouchers", "rv_500"));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public async Task ResetReplacesTheLocalStoreWithTheServersOnlyWhenTheCloudAnswers(string engine)
        {
            using var server = new CloudSyncServer(Key);
            using var s = new TestStore(engine);
            var db = Connect(s, server, "other-key");
            Put(db, "items", "itm_local", new { name = "Local" });
            await Terminal(server, new { op = "batch", ops = new[] { Set("items", "itm_srv", new { name = "Karak" }), Set("vouchers", "v_srv", new { type = "SAL" }), Set("items", "itm_gone", new { name = "Gone" }), new { op = "delete", collection = "items", id = "itm_gone" } } });

            var refused = await db.ResetLocalAndPullFromAwsAsync();
            Assert.False(refused.success);
            Assert.True(Exists(db, "items", "itm_local"));

            db.Config.AwsApiKey = Key;
            var r = await db.ResetLocalAndPullFromAwsAsync();
            Assert.True(r.success, r.message);
            Assert.Equal(2, r.pulled);
            Assert.False(Exists(db, "items", "itm_local"));
            Assert.False(Exists(db, "settings", "app"));
            Assert.False(Exists(db, "items", "itm_gone"));
            Assert.True(Exists(db, "items", "itm_srv"));
            Assert.True(Exists(db, "vouchers", "v_srv"));
        }
    }
}
