using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using KsaRestaurantPos.Wpf.Services.Database;
using Microsoft.Data.Sqlite;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    [Collection("DatabaseService")]
    public class DatabaseServiceTests
    {
        static JsonElement Op(DatabaseService db, object op) => JsonDocument.Parse(db.ExecuteOp(JsonSerializer.Serialize(op))).RootElement;
        static JsonElement Get(DatabaseService db, string col, string id) => Op(db, new { op = "get", collection = col, id }).GetProperty("result");
        static bool Exists(DatabaseService db, string col, string id) => Get(db, col, id).GetProperty("exists").GetBoolean();
        static int Count(DatabaseService db, string col) => Op(db, new { op = "count", collection = col }).GetProperty("result").GetProperty("count").GetInt32();
        static JsonElement Json(object? o) => JsonSerializer.SerializeToElement(o);

        static void WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Thread.Sleep(250);
            }
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void ExecuteOpStoresMergesQueriesCountsDeletesAndClears(string engine)
        {
            using var s = new TestStore(engine);
            var db = s.Db;
            Op(db, new { op = "set", collection = "stock", id = "a", data = new { name = "Rice", qty = 5 } });
            Op(db, new { op = "set", collection = "stock", id = "b", data = new { name = "Tea", qty = 1 } });
            Op(db, new { op = "set", collection = "stock", id = "a", data = new { unit = "kg" }, options = new { merge = true } });
            Op(db, new { op = "update", collection = "stock", id = "b", data = new { qty = 3 } });

            var a = Get(db, "stock", "a").GetProperty("data");
            Assert.Equal("Rice", a.GetProperty("name").GetString());
            Assert.Equal("kg", a.GetProperty("unit").GetString());
            var b = Get(db, "stock", "b").GetProperty("data");
            Assert.Equal("Tea", b.GetProperty("name").GetString());
            Assert.Equal(3, b.GetProperty("qty").GetInt32());

            var q = Op(db, new { op = "query", collection = "stock", spec = new { where = new[] { new object[] { "qty", ">", 3 } } } }).GetProperty("result");
            Assert.Equal(new[] { "a" }, q.EnumerateArray().Select(e => e.GetProperty("id").GetString()));
            Op(db, new { op = "update", collection = "stock", id = "b", data = new { tags = new[] { "hot", "veg" } } });
            q = Op(db, new { op = "query", collection = "stock", spec = new { where = new[] { new object[] { "tags", "array-contains", "veg" } } } }).GetProperty("result");
            Assert.Equal(new[] { "b" }, q.EnumerateArray().Select(e => e.GetProperty("id").GetString()));
            Assert.Equal(2, Count(db, "stock"));

            Op(db, new { op = "delete", collection = "stock", id = "a" });
            Assert.False(Exists(db, "stock", "a"));
            Op(db, new
            {
                op = "batch",
                ops = new object[]
                {
                    new { op = "set", collection = "stock", id = "c", data = new { qty = 1 } },
                    new { op = "set", collection = "stock", id = "d", data = new { qty = 2 } },
                    new { op = "delete", collection = "stock", id = "b" },
                }
            });
            Assert.Equal(new[] { "c", "d" }, Op(db, new { op = "query", collection = "stock" }).GetProperty("result").EnumerateArray().Select(e => e.GetProperty("id").GetString()).OrderBy(x => x));
            // A batch with a sub-operation that fails (a numeric id) answers with that error.
            var failed = Op(db, new { op = "batch", ops = new object[] { new { op = "set", collection = "stock", id = "e", data = new { qty = 4 } }, new { op = "set", collection = "stock", id = 5, data = new { qty = 5 } } } });
            Assert.True(failed.TryGetProperty("error", out _));

            Op(db, new { op = "clear", collection = "stock" });
            Assert.Equal(0, Count(db, "stock"));

            Op(db, new { op = "set", collection = "vouchers", id = "v1", data = new { type = "SAL", no = "MAIN/SAL/1" } });
            Op(db, new { op = "clearTransactions" });
            Assert.Equal(0, Count(db, "vouchers"));
            Assert.Equal(10, Count(db, "items"));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void ChangesPagesMissNoDocSharingThePageEndStamp(string engine)
        {
            using var s = new TestStore(engine);
            foreach (var id in new[] { "a", "b", "c" }) s.Db.PutDoc("log", id, "{}", 5000, skipAwsPush: true);
            s.Db.PutDoc("log", "d", "{}", 6000, skipAwsPush: true);
            string[] Page(long since) => Op(s.Db, new { op = "changes", collection = "log", since, limit = 2 }).GetProperty("result").EnumerateArray().Select(e => e.GetProperty("id").GetString()!).ToArray();

            Assert.Equal(new[] { "a", "b", "c" }, Page(0));
            Assert.Equal(new[] { "d" }, Page(5000));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void NextTokenCountsUpPerBranchAndDayAboveIssuedTokensAndFloor(string engine)
        {
            using var s = new TestStore(engine);
            var db = s.Db;
            string today = DateTime.Now.ToString("yyyy-MM-dd"), tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
            int Next(string day, int minFloor = 0) =>
                Op(db, new { op = "nextToken", branch = "b1", today = day, minFloor }).GetProperty("result").GetProperty("token").GetInt32();

            Assert.Equal(1, Next(today));
            Assert.Equal(2, Next(today));
            // A token already on a stored voucher of the branch is never handed out again; other branches don't count.
            Op(db, new { op = "set", collection = "vouchers", id = "v1", data = new { type = "SAL", branch = "b1", token = 7 } });
            Op(db, new { op = "set", collection = "vouchers", id = "v2", data = new { type = "SAL", branch = "b2", token = 50 } });
            Assert.Equal(8, Next(today));
            Assert.Equal(20, Next(today, minFloor: 20));
            Assert.Equal(21, Next(today));
            Assert.Equal(1, Next(tomorrow));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void UsersLogInByPasswordAndPinUntilChangedOrDeleted(string engine)
        {
            using var s = new TestStore(engine);
            var db = s.Db;
            var user = Json(new { name = "Sara", email = "sara@shop.sa", password = "pw1", pin = "4321", role = "cashier" });
            var created = Json(db.CreateUser(user));
            Assert.True(created.GetProperty("ok").GetBoolean());
            string id = created.GetProperty("id").GetString()!;
            Assert.False(Json(db.CreateUser(user)).GetProperty("ok").GetBoolean());
            // Neither the password nor the PIN is stored as given.
            string Stored() => Get(db, "users", id).GetProperty("data").GetRawText();
            Assert.DoesNotContain("\"pw1\"", Stored());
            Assert.DoesNotContain("\"4321\"", Stored());

            string ByPassword(string pw) => Json(db.Authenticate(JsonSerializer.Serialize(new { username = "sara@shop.sa", password = pw }))) is { ValueKind: JsonValueKind.Object } r ? r.GetProperty("user").GetProperty("name").GetString()! : null!;
            string ByPin(string pin) => Json(db.Authenticate(JsonSerializer.Serialize(new { pin }))) is { ValueKind: JsonValueKind.Object } r ? r.GetProperty("user").GetProperty("id").GetString()! : null!;

            Assert.Equal("Sara", ByPassword("pw1"));
            Assert.Null(ByPassword("wrong"));
            Assert.Equal(id, ByPin("4321"));
            Assert.Null(ByPin("9999"));

            db.UpdateUser(id, Json(new { name = "Sara A", pin = "5555", password = "" }));
            Assert.Null(ByPin("4321"));
            Assert.Equal(id, ByPin("5555"));
            Assert.DoesNotContain("\"5555\"", Stored());
            Assert.Equal("Sara A", ByPassword("pw1"));

            Assert.True(db.DeleteUser(id, out _));
            Assert.Null(ByPassword("pw1"));
            Assert.False(db.DeleteUser("admin", out _));

            Assert.Equal("admin", Json(db.ResetAdminPin("8642")).GetProperty("id").GetString());
            Assert.Equal("admin", ByPin("8642"));
            // A PIN changed after the reset replaces the reset one.
            db.UpdateUser("admin", Json(new { pin = "9753" }));
            Assert.Null(ByPin("8642"));
            Assert.Equal("admin", ByPin("9753"));
        }

        [Fact]
        public void LoginNeedsTheAccountsOwnPasswordOrPin()
        {
            using var s = new TestStore("Sqlite");
            var db = s.Db;
            string? Login(object input) => Json(db.Authenticate(JsonSerializer.Serialize(input))) is { ValueKind: JsonValueKind.Object } r ? r.GetProperty("user").GetProperty("id").GetString() : null;

            // A user with a PIN and no password signs in by the PIN, not by name and any password.
            string omar = Json(db.CreateUser(Json(new { name = "Omar", pin = "2468", role = "cashier" }))).GetProperty("id").GetString()!;
            Assert.Null(Login(new { username = "Omar", password = "anything" }));
            Assert.Equal(omar, Login(new { pin = "2468" }));

            // Accounts that sign in by password only: the default PIN opens none of them.
            db.DeleteUser(omar, out _);
            Op(db, new { op = "clear", collection = "staff" });
            Op(db, new { op = "set", collection = "users", id = "admin", data = new { name = "Administrator", role = "admin", password = "s3cret" } });
            Assert.Null(Login(new { pin = "1234" }));
            Assert.Equal("admin", Login(new { username = "admin", password = "s3cret" }));

            // Before any account exists, the default PIN still lets the first sign-in through.
            Op(db, new { op = "clear", collection = "users" });
            Assert.Equal("admin", Login(new { pin = "1234" }));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void InvoiceNumbersAdvanceAsSalesVouchersAreStored(string engine)
        {
            using var s = new TestStore(engine);
            // A number asked for another branch leaves the active branch's number alone.
            Assert.Equal("B2/SAL/1", s.Db.GetNextInvoiceNumber("B2"));
            Assert.Equal("MAIN/SAL/1", s.Db.GetNextInvoiceNumber());
            Assert.Equal(0, s.Db.GetInvoiceCount());

            Op(s.Db, new { op = "set", collection = "vouchers", id = "inv1", data = new { type = "SAL", no = "MAIN/SAL/0041" } });
            Assert.Equal("MAIN/SAL/0042", s.Db.GetNextInvoiceNumber());
            Assert.Equal(1, s.Db.GetInvoiceCount());
            Op(s.Db, new { op = "set", collection = "vouchers", id = "inv2", data = new { type = "POS", no = "MAIN/SAL/0042" } });
            Op(s.Db, new { op = "set", collection = "vouchers", id = "quo1", data = new { type = "QUO", no = "Q/0077" } });
            Assert.Equal("MAIN/SAL/0043", s.Db.GetNextInvoiceNumber());
            Assert.Equal(2, s.Db.GetInvoiceCount());

            // A new start works both out from the stored vouchers.
            s.Start();
            Assert.Equal("MAIN/SAL/43", s.Db.GetNextInvoiceNumber());
            Assert.Equal(2, s.Db.GetInvoiceCount());
        }

        [Fact]
        public void ASaveThatNoStoreTakesIsReportedAsAnError()
        {
            using var s = new TestStore("Sqlite");
            s.SqliteScalar("CREATE TRIGGER notes_locked BEFORE INSERT ON docs WHEN NEW.collection = 'notes' BEGIN SELECT RAISE(ABORT, 'notes are locked'); END");
            Assert.True(Op(s.Db, new { op = "set", collection = "notes", id = "n1", data = new { text = "lost" } }).TryGetProperty("error", out _));
            Assert.False(Exists(s.Db, "notes", "n1"));
        }

        [Theory]
        [InlineData("Sqlite", "json"), InlineData("Sqlite", "db")]
        [InlineData("PostgreSql", "json"), InlineData("PostgreSql", "db")]
        public void BackupFileRestoresIntoAWipedStore(string engine, string format)
        {
            using var s = new TestStore(engine);
            var db = s.Db;
            Op(db, new { op = "set", collection = "notes", id = "n1", data = new { text = "keep" } });
            string file = Path.Combine(s.Folder, "backup." + format);
            if (format == "json")
            {
                db.CreateBackupFile(file);
            }
            else
            {
                using var src = new SqliteConnection("Data Source=" + s.SqlitePath + ";Pooling=False");
                using var dst = new SqliteConnection("Data Source=" + file + ";Pooling=False");
                src.Open();
                src.BackupDatabase(dst);
            }
            long stamp = Get(db, "notes", "n1").GetProperty("updatedAt").GetInt64();
            Op(db, new { op = "set", collection = "notes", id = "n1", data = new { text = "changed" } });
            Op(db, new { op = "set", collection = "notes", id = "n2", data = new { text = "later" } });

            Assert.True(db.RestoreBackupFile(file, true) >= 12);
            var n1 = Get(db, "notes", "n1");
            Assert.Equal("keep", n1.GetProperty("data").GetProperty("text").GetString());
            Assert.Equal(stamp, n1.GetProperty("updatedAt").GetInt64());
            Assert.False(Exists(db, "notes", "n2"));
            Assert.Equal(10, Count(db, "items"));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void ResetToCleanLocalDatabaseKeepsABackupAndSeedsAgain(string engine)
        {
            using var s = new TestStore(engine);
            var db = s.Db;
            Op(db, new { op = "set", collection = "notes", id = "n1", data = new { text = "before reset" } });

            db.ResetToCleanLocalDatabase();
            Assert.False(Exists(db, "notes", "n1"));
            Assert.Equal(10, Count(db, "items"));
            var backup = Directory.GetFiles(db.GetBackupDirectory(), "fenrodex-pre-reset-*.json").Single();
            Assert.Contains("before reset", File.ReadAllText(backup));
        }

        [Theory, InlineData("Sqlite"), InlineData("PostgreSql")]
        public void FirstStartUsesTheConfiguredEngineAndSeedsStarterDocumentsOnce(string engine)
        {
            using var s = new TestStore(engine);
            var db = s.Db;
            if (s.PgDatabase == null)
            {
                Assert.False(db.IsPrimaryDbActive);
                Assert.StartsWith("SQLite", db.ActiveEngine);
            }
            else
            {
                Assert.True(db.IsPostgresActive);
                Assert.StartsWith("PostgreSQL", db.ActiveEngine);
                Assert.Equal(10L, s.PgScalar("SELECT count(*) FROM docs WHERE collection = 'items'"));
                Assert.Equal("sales_order_items", s.PgScalar("SELECT to_regclass('sales_order_items')::text"));
            }
            Assert.Equal(10L, s.SqliteScalar("SELECT count(*) FROM docs WHERE collection = 'items'"));
            Assert.Equal(6, Count(db, "tables"));
            Assert.Equal(5, Count(db, "itemGroups"));
            Assert.Equal("1234", Get(db, "users", "admin").GetProperty("data").GetProperty("pin").GetString());
            Assert.True(Exists(db, "sectionPrintTemplates", "sec-zatca-thermal-80-default"));
            Assert.Equal("tpl:sec-zatca-thermal-80-default", Get(db, "settings", "app").GetProperty("data").GetProperty("posBillPrintFormat").GetString());

            Op(db, new { op = "update", collection = "items", id = "itm_hummus", data = new { price = 13.5 } });
            db = s.Start();
            Assert.Equal(13.5, Get(db, "items", "itm_hummus").GetProperty("data").GetProperty("price").GetDouble());
        }

        [Fact]
        public void UnreachablePostgresFallsBackToSqliteUntilTheReconnectTimerFindsIt()
        {
            using var s = new TestStore("PostgreSql", start: false);
            s.PgScalar($"CREATE DATABASE \"{s.PgDatabase}\"", "postgres");
            s.PgScalar($"ALTER DATABASE \"{s.PgDatabase}\" ALLOW_CONNECTIONS false", "postgres");
            var db = s.Start();
            Assert.False(db.IsPrimaryDbActive);
            Assert.StartsWith("SQLite", db.ActiveEngine);
            Op(db, new { op = "set", collection = "notes", id = "offline", data = new { text = "written while down" } });
            Assert.Equal(1L, s.SqliteScalar("SELECT count(*) FROM docs WHERE collection = 'notes'"));

            s.PgScalar($"ALTER DATABASE \"{s.PgDatabase}\" ALLOW_CONNECTIONS true", "postgres");
            WaitFor(() => db.IsPostgresActive, 35);
            // The reconnect copies what was written offline up to PostgreSQL.
            WaitFor(() => (long)s.PgScalar("SELECT count(*) FROM docs WHERE collection = 'notes'")! == 1, 10);
        }

        [Fact]
        public void SwitchingFromWorkingPostgresToUnreachableSqlServerLeavesOnlySqlite()
        {
            using var s = new TestStore("PostgreSql");
            Assert.True(s.Db.IsPostgresActive);
            // The same settings with only the engine switched: SQL Server on 127.0.0.1 (port 1433, where
            // nothing listens here), while PostgreSQL would still answer to them.
            var cfg = TestStore.PgConfig(s.PgDatabase!);
            cfg.Engine = "SqlServer";
            cfg.ConnectTimeout = 2;
            s.Db.Reinitialize(cfg, false);
            Assert.False(s.Db.IsPostgresActive);
            Assert.False(s.Db.IsSqlServerActive);
            Op(s.Db, new { op = "set", collection = "notes", id = "n1", data = new { text = "local" } });
            Assert.Equal(0L, s.PgScalar("SELECT count(*) FROM docs WHERE collection = 'notes'"));
            Assert.Equal(1L, s.SqliteScalar("SELECT count(*) FROM docs WHERE collection = 'notes'"));
        }

        [Fact]
        public void ReinitializeWithoutSchemaReconnectsWithoutCreatingTables()
        {
            using var s = new TestStore("PostgreSql");
            s.PgScalar("DROP TABLE sales_order_items");
            s.Db.Reinitialize(ensureSchema: false);
            Assert.True(s.Db.IsPostgresActive);
            Assert.IsType<DBNull>(s.PgScalar("SELECT to_regclass('sales_order_items')::text"));

            s.Db.Reinitialize();
            Assert.Equal("sales_order_items", s.PgScalar("SELECT to_regclass('sales_order_items')::text"));
        }

        [Fact]
        public async Task EnsureCompanyDetailsFromLicenseNamesThePlaceholderCompany()
        {
            using var s = new TestStore("Sqlite");
            await s.Db.EnsureCompanyDetailsFromLicense("Noor Cafe");
            Assert.Equal("Noor Cafe", Get(s.Db, "settings", "app").GetProperty("data").GetProperty("company").GetProperty("name").GetString());
        }
    }
}
