using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using KsaRestaurantPos.Wpf.Services.Update;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    /// <summary>
    /// The update server is a folder of static files (manifest and patch) served here on 127.0.0.1.
    /// The updates folder lies under LocalApplicationData, so these run in the collection whose
    /// TestStore gives each test its own per-user folders.
    /// </summary>
    [Collection("DatabaseService")]
    public class UpdateServiceTests : IDisposable
    {
        private readonly TestStore _store = new TestStore("Sqlite", start: false);
        private readonly string _site;
        private readonly HttpListener _http = new HttpListener();
        private readonly string _url;

        public UpdateServiceTests()
        {
            _site = Path.Combine(_store.Folder, "site");
            Directory.CreateDirectory(_site);
            _url = $"http://127.0.0.1:{FreePort()}/";
            _http.Prefixes.Add(_url);
            _http.Start();
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _http.GetContextAsync(); } catch { return; }
                    var file = Path.Combine(_site, ctx.Request.Url!.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        ctx.Response.ContentLength64 = bytes.Length;
                        // cut.zip breaks off half-way, as a dropped connection does.
                        try { ctx.Response.OutputStream.Write(bytes, 0, file.EndsWith("cut.zip") ? bytes.Length / 2 : bytes.Length); } catch { }
                        if (file.EndsWith("cut.zip")) { ctx.Response.Abort(); continue; }
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() { _http.Close(); _store.Dispose(); }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string NewerVersion()
        {
            var parts = UpdateService.CurrentVersion.Split('.');
            parts[0] = (int.Parse(parts[0]) + 1).ToString();
            return string.Join(".", parts);
        }

        private void PublishManifest(string version, long size, string patchUrl) =>
            File.WriteAllText(Path.Combine(_site, "ksa-update.json"),
                JsonSerializer.Serialize(new { version, notes = "Faster receipt printing", size, patchUrl }));

        [Theory]
        [InlineData("newer", "update")]
        [InlineData("equal", "current")]
        [InlineData("dead", "error")]
        public async Task CheckForUpdateAsync_reads_the_manifest_at_the_given_url(string server, string status)
        {
            PublishManifest(server == "newer" ? NewerVersion() : UpdateService.CurrentVersion, 2 * 1048576, _url + "patch.zip");
            var url = server == "dead" ? $"http://127.0.0.1:{FreePort()}/ksa-update.json" : _url + "ksa-update.json";

            var r = JsonSerializer.SerializeToElement(await new UpdateService().CheckForUpdateAsync(url));

            Assert.Equal(status, r.GetProperty("status").GetString());
            Assert.Equal(status == "update", r.GetProperty("updateAvailable").GetBoolean());
            if (status == "update")
            {
                Assert.Equal(NewerVersion(), r.GetProperty("version").GetString());
                Assert.Equal("Faster receipt printing", r.GetProperty("notes").GetString());
                Assert.Equal($"{2.0:F1} MB", r.GetProperty("size").GetString());
            }
            else if (status == "current")
                Assert.Equal(UpdateService.CurrentVersion, r.GetProperty("version").GetString());
            else
                Assert.StartsWith("Could not fetch update manifest", r.GetProperty("why").GetString());
        }

        [Fact]
        public async Task FetchUpdateAsync_downloads_the_manifest_patch_to_the_updates_folder_with_progress_to_100()
        {
            var patch = new byte[400_146];
            new Random(7).NextBytes(patch);
            File.WriteAllBytes(Path.Combine(_site, "patch.zip"), patch);
            PublishManifest(NewerVersion(), patch.Length, _url + "patch.zip");
            var updates = new UpdateService();
            await updates.CheckForUpdateAsync(_url + "ksa-update.json");
            var progress = new List<(double Pct, long Done, long Total, string Speed)>();

            var r = JsonSerializer.SerializeToElement(await updates.FetchUpdateAsync(null, (p, d, t, s) => { lock (progress) progress.Add((p, d, t, s)); }));

            Assert.True(r.GetProperty("ok").GetBoolean());
            Assert.Equal("ready", r.GetProperty("status").GetString());
            var file = r.GetProperty("filePath").GetString()!;
            Assert.Equal(Path.Combine(_store.Folder, "data", "FenroDexRestaurant", "updates", "ksa-pos-patch.zip"), file);
            Assert.Equal(patch, File.ReadAllBytes(file));
            Assert.Equal(patch.Length, r.GetProperty("size").GetInt64());
            Assert.Equal((0d, 0L, -1L, "Connecting…"), progress[0]);
            Assert.Equal((100d, (long)patch.Length, (long)patch.Length, "Complete"), progress[^1]);
            Assert.Contains(progress, p => p.Pct == 100 && p.Total == patch.Length && p.Speed.EndsWith("MB/s"));
            Assert.True(progress.Zip(progress.Skip(1)).All(x => x.First.Pct <= x.Second.Pct));

            // A download cut off part-way leaves neither the earlier patch nor its part for ApplyUpdate to install.
            File.WriteAllBytes(Path.Combine(_site, "cut.zip"), patch);
            var cut = JsonSerializer.SerializeToElement(await updates.FetchUpdateAsync(_url + "cut.zip"));
            Assert.False(cut.GetProperty("ok").GetBoolean());
            Assert.StartsWith("Failed to download patch", cut.GetProperty("error").GetString());
            Assert.False(updates.IsPatchReady);
        }
    }
}
