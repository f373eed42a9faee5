/*
 * Tests of the print manager as it is deployed: one daemon for the whole run (its HTTP port is
 * fixed, and under Mono a closed listener's port stays taken for a minute), the TormeVo.exe that
 * the shell's build places in its output folder, started under Mono as a user starts it, with a
 * spooler folder laid out before the start. The window's own jobs are tried on a PrintManagerForm
 * built in the test process on its own UI thread, as Program builds it; the daemon holds the port,
 * so that window shows the port as busy. Tests add printers to the daemon's spooler folder
 * (TORMEVO_SPOOLER_DIR), refresh the printer list, drive the local HTTP API on 127.0.0.1:9101 and
 * the window's buttons, and remove their printers again. Network printers are loopback TCP
 * listeners made by the test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TormeVo.Tests;

[CollectionDefinition(Name)]
public sealed class DaemonCollection : ICollectionFixture<DaemonFixture>
{
    public const string Name = "TormeVo daemon";
}

/// <summary>
/// The running print manager and the test process's window, shared by every test in the collection.
/// </summary>
public sealed class DaemonFixture : IDisposable
{
    private static readonly string TestDir = Path.GetDirectoryName(typeof(DaemonFixture).Assembly.Location)!;
    /// <summary>The shell's output folder, in the same configuration as these tests.</summary>
    private static readonly string Deployed = Path.GetFullPath(Path.Combine(TestDir, "../../../../../002_KsaRestaurantPosWpf/bin",
        new DirectoryInfo(TestDir).Parent!.Name, "net10.0-windows", "TormeVo.exe"));

    public readonly string Spool = NewSpoolFolder();
    public readonly string StartSpool = NewSpoolFolder();
    private readonly string _data = NewSpoolFolder();
    private readonly Process _daemon;
    public readonly PrintManagerForm Form;
    private readonly Thread _ui;

    public DaemonFixture()
    {
        // Present at start, for the bidirectional-support clean-up that Start runs.
        AddPrinter(Spool, "POS-80", "USB001", "POS-80 Printer", attributes: 0x840);
        AddPrinter(Spool, "Kitchen Epson", "TCP_KITCHEN", "EPSON TM-T20", attributes: 0x840);
        AddPrinter(Spool, "Office LaserJet", "USB009", "HP LaserJet Pro", attributes: 0x840);
        Environment.SetEnvironmentVariable("TORMEVO_SPOOLER_DIR", Spool);

        // Under Mono the port cannot be bound again while an earlier run's connections to it are
        // in TIME_WAIT (up to a minute), so wait until it can.
        WaitFor(() =>
        {
            try { var probe = new TcpListener(IPAddress.Loopback, 9101); probe.Start(); probe.Stop(); return true; }
            catch (SocketException) { Thread.Sleep(500); return false; }
        }, free => free, 90000);

        _daemon = Mono(Deployed);
        // Start's background work reads the start folder; let it finish, then keep those printers
        // apart so that each test begins with an empty spooler folder.
        WaitFor(DaemonLog, t => t.Contains("Bidirectional"), 60000);
        foreach (var dir in Directory.GetDirectories(Spool))
            Directory.Move(dir, Path.Combine(StartSpool, Path.GetFileName(dir)));

        PrintManagerForm? form = null;
        Exception? failure = null;
        using var built = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            try { form = new PrintManagerForm(false); }
            catch (Exception ex) { failure = ex; }
            built.Set();
            if (form != null) Application.Run(form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.IsBackground = true;
        _ui.Start();
        if (!built.Wait(30000) || form == null) throw new InvalidOperationException("window not built", failure);
        Form = form;
    }

    public void Dispose()
    {
        try { Form.Invoke(new Action(Form.ExitDaemon)); } catch { }
        _ui.Join(15000);
        Mono(Deployed, "--shutdown").WaitForExit(15000);
        if (!_daemon.WaitForExit(15000)) _daemon.Kill();
        foreach (var dir in new[] { Spool, StartSpool, _data })
            try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// TormeVo.exe under Mono, binding its assemblies by full name as .NET Framework does, with the
    /// spooler folder and a data folder of its own (for its log) in its environment.
    /// </summary>
    private Process Mono(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", $"--assembly-loader=strict \"{exe}\" {string.Join(" ", args)}") { UseShellExecute = false };
        psi.EnvironmentVariables["TORMEVO_SPOOLER_DIR"] = Spool;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = _data;
        return Process.Start(psi)!;
    }

    /// <summary>The daemon's log file, as far as it is written.</summary>
    public string DaemonLog()
    {
        var path = Path.Combine(_data, "FenroDexRestaurant", "print-manager.log");
        if (!File.Exists(path)) return "";
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }

    /// <summary>Removes the printers a test added.</summary>
    public void ClearSpool()
    {
        foreach (var dir in Directory.GetDirectories(Spool))
            try { Directory.Delete(dir, true); } catch { }
    }

    public static string NewSpoolFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tormevo-spool-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string AddPrinter(string spool, string name, string port, string driver, uint status = 0, uint attributes = 0, bool isDefault = false)
    {
        var dir = Path.Combine(spool, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "port"), port);
        File.WriteAllText(Path.Combine(dir, "driver"), driver);
        File.WriteAllText(Path.Combine(dir, "status"), status.ToString());
        File.WriteAllText(Path.Combine(dir, "attributes"), attributes.ToString());
        if (isDefault) File.WriteAllText(Path.Combine(dir, "default"), "");
        return dir;
    }

    public IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

    public TextBox ConsoleBox() => AllControls(Form).OfType<TextBox>().Single();

    public static T WaitFor<T>(Func<T> get, Func<T, bool> done, int timeoutMs = 10000)
    {
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            var v = get();
            if (done(v) || sw.ElapsedMilliseconds > timeoutMs) return v;
        }
    }
}

[Collection(DaemonCollection.Name)]
public sealed class PrintManagerTests : IDisposable
{
    private static readonly byte[] Kick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    private static readonly byte[] Cut = { 0x1D, 0x56, 0x01 };

    private readonly DaemonFixture _d;
    private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9101"), Timeout = TimeSpan.FromSeconds(10) };

    public PrintManagerTests(DaemonFixture daemon)
    {
        _d = daemon;
    }

    public void Dispose()
    {
        _http.Dispose();
        _d.ClearSpool();
    }

    private string AddPrinter(string name, string port, string driver, uint status = 0, uint attributes = 0, bool isDefault = false) =>
        DaemonFixture.AddPrinter(_d.Spool, name, port, driver, status, attributes, isDefault);

    private static T WaitFor<T>(Func<T> get, Func<T, bool> done) => DaemonFixture.WaitFor(get, done);

    private T Ui<T>(Func<T> f) => (T)_d.Form.Invoke(f);

    private void Click(string text) => Ui(() => { _d.AllControls(_d.Form).OfType<Button>().Single(b => b.Text.Contains(text)).PerformClick(); return 0; });

    private string ConsoleText() => Ui(() => _d.ConsoleBox().Text);

    private string WaitForLog(string line) => WaitFor(ConsoleText, t => t.Contains(line));

    private List<string> PrinterRows() => Ui(() => _d.AllControls(_d.Form).OfType<ListView>().Single().Items.Cast<ListViewItem>()
        .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList());

    private static List<byte[]> Jobs(string dir) => Directory.GetFiles(dir, "*.prn").OrderBy(f => f).Select(File.ReadAllBytes).ToList();

    private static string Latin1(byte[] b) => Encoding.GetEncoding(28591).GetString(b);

    private (HttpStatusCode Status, JsonElement Json) Call(string path, object? body = null)
    {
        using var resp = body == null
            ? _http.GetAsync(path).GetAwaiter().GetResult()
            : _http.PostAsync(path, new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return (resp.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// A network printer: a loopback listener that keeps the bytes of each connection.
    /// </summary>
    internal sealed class Sink : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Sink()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        using var client = await _listener.AcceptTcpClientAsync();
                        var ms = new MemoryStream();
                        await client.GetStream().CopyToAsync(ms);
                        Received.Enqueue(ms.ToArray());
                    }
                }
                catch { }
            });
        }

        public byte[][] WaitForConnections(int count) => WaitFor(() => Received.ToArray(), r => r.Length >= count);

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public void Printers_ApiAndWindowListStandInPrinters_RefreshSeesAddedOne()
    {
        AddPrinter("POS-80", "USB001", "POS-80 Printer", isDefault: true);
        AddPrinter("Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF");
        AddPrinter("Kitchen Epson", "TCP_KITCHEN", "EPSON TM-T20", status: 0x80);

        var printers = Call("/api/printers?refresh=1").Json.EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!);
        string Flags(string name) => string.Join(",", new[] { "isDefault", "isOnline", "isUsb", "isThermalCandidate" }
            .Select(f => printers[name].GetProperty(f).GetBoolean() ? f : "-"));
        Assert.Equal("isDefault,isOnline,isUsb,isThermalCandidate", Flags("POS-80"));
        Assert.Equal("-,isOnline,-,-", Flags("Microsoft Print to PDF"));
        Assert.Equal("-,-,-,isThermalCandidate", Flags("Kitchen Epson"));

        AddPrinter("Bar Receipt", "USB002", "Generic / Text Only");
        Assert.Equal(3, Call("/api/printers").Json.GetArrayLength());
        Assert.Equal(4, Call("/api/printers?refresh=1").Json.GetArrayLength());

        AddPrinter("Patio Receipt", "USB004", "Generic / Text Only");
        Click("Refresh Printers");
        var rows = PrinterRows();
        Assert.Contains("★ POS-80|USB001|POS-80 Printer|Online|Direct USB / RAW", rows);
        Assert.Contains("Microsoft Print to PDF|PORTPROMPT:|Microsoft Print To PDF|Online|Full-Page Driver", rows);
        Assert.Contains("Kitchen Epson|TCP_KITCHEN|EPSON TM-T20|Offline|RAW ESC/POS", rows);
        Assert.Contains("Patio Receipt|USB004|Generic / Text Only|Online|Direct USB / RAW", rows);
    }

    [Fact]
    public void Print_TextToPrinterName_SpoolsTextReceiptWithCut_UnnamedGoesToThermal()
    {
        var laser = AddPrinter("Office LaserJet", "USB009", "HP LaserJet Pro", isDefault: true);
        var pos = AddPrinter("POS-80", "USB001", "POS-80 Printer");
        Call("/api/printers?refresh=1");

        var (status, json) = Call("/api/print", new { printer = "POS-80", text = "Hello TormeVo\nTotal 12.50" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(json.GetProperty("queued").GetBoolean());
        var doc = WaitFor(() => Jobs(pos), j => j.Count == 1).Single();
        Assert.StartsWith("\x1B@", Latin1(doc));
        Assert.Contains("Hello TormeVo\nTotal 12.50\n", Latin1(doc));
        Assert.Equal(Cut, doc.Skip(doc.Length - 3));
        WaitFor(_d.DaemonLog, t => t.Contains("OK RECEIPT (x1) -> POS-80 via Spooler RAW (USB001)"));

        // With no printer named, the online thermal printer is preferred over the default laser.
        Call("/api/print", new { text = "Second" });
        Assert.Equal(2, WaitFor(() => Jobs(pos), j => j.Count == 2).Count);
        Assert.Empty(Jobs(laser));
    }

    [Fact]
    public void Print_EscPosWithTwoCopiesToIp_ListenerGetsBytesTwice()
    {
        using var sink = new Sink();
        var bytes = new byte[] { 0x1B, 0x40, 0x41, 0x42, 0x0A, 0x1D, 0x56, 0x01 };

        Call("/api/print", new { ip = "127.0.0.1", port = sink.Port, escpos = Convert.ToBase64String(bytes), copies = 2 });

        var got = sink.WaitForConnections(2);
        Assert.Equal(2, got.Length);
        Assert.All(got, g => Assert.Equal(bytes, g));
    }

    [Fact]
    public void Print_RawEscPosHtml_IsStrippedDecodedAndWrappedTo32ColumnsOn58mm()
    {
        var pos = AddPrinter("POS-58", "USB001", "POS-58 Printer");
        Call("/api/printers?refresh=1");
        var html = "<html><head><title>Bill</title><style>p { margin: 0 }</style></head><body>"
                 + "<p>Total&nbsp;&amp;&nbsp;VAT</p><script>print()</script><div>Chicken shawarma plate with garlic sauce</div>B<br>C</body></html>";

        Call("/api/print", new { printer = "POS-58", html, printSpeedMode = "raw_escpos" });
        var text = Latin1(WaitFor(() => Jobs(pos), j => j.Count == 1).Single());

        Assert.Equal("\x1B@\x1Bt\x10Total & VAT\nChicken shawarma plate with\ngarlic sauce\nB\nC\n\x1B" + "d\x04\x1DV\x01", text);
    }

    [Fact]
    public void KickDrawer_ToIpAndToPrinterName_KickBytesArrive()
    {
        var pos = AddPrinter("POS-80", "USB001", "POS-80 Printer");
        using var sink = new Sink();
        Call("/api/printers?refresh=1");

        Call("/api/kick-drawer", new { ip = "127.0.0.1", port = sink.Port });
        Call("/api/kick-drawer", new { printer = "POS-80" });

        Assert.Equal(Kick, sink.WaitForConnections(1).Single());
        Assert.Equal(Kick, WaitFor(() => Jobs(pos), j => j.Count == 1).Single());
    }

    [Fact]
    public void Probe_ListeningAndClosedAddress()
    {
        using var sink = new Sink();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var open = Call("/api/probe", new { address = $"127.0.0.1:{sink.Port}" }).Json;
        Assert.True(open.GetProperty("online").GetBoolean());
        Assert.Equal(sink.Port, open.GetProperty("port").GetInt32());
        Assert.False(Call("/api/probe", new { address = $"127.0.0.1:{closedPort}" }).Json.GetProperty("online").GetBoolean());
    }

    [Theory]
    [InlineData("Bar Receipt", "Bar Receipt")]
    [InlineData("bar", "Bar Receipt")]
    [InlineData("USB002", "Bar Receipt")]
    [InlineData("Missing Printer", "Office LaserJet")]
    public void Probe_PrinterName_ResolvesExactLooseByPortElseDefault(string requested, string expected)
    {
        AddPrinter("Bar Receipt", "USB002", "Generic / Text Only");
        AddPrinter("Office LaserJet", "LPT1:", "HP LaserJet Pro", isDefault: true);
        Call("/api/printers?refresh=1");

        var json = Call("/api/probe", new { printer = requested }).Json;

        Assert.Equal(expected, json.GetProperty("name").GetString());
        Assert.True(json.GetProperty("ok").GetBoolean());
    }

    [Theory]
    [InlineData(0, "Roll: 80mm / 576 dots")]
    [InlineData(1, "Roll: 58mm / 384 dots")]
    public void Window_InstantTestPrint_SpoolsTestReceiptForChosenRoll(int rollIndex, string rollLine)
    {
        var pos = AddPrinter("POS-80", "USB001", "POS-80 Printer");
        Click("Refresh Printers");

        Ui(() => _d.AllControls(_d.Form).OfType<ComboBox>().Single().SelectedIndex = rollIndex);
        Click("Instant Test Print");

        var doc = WaitFor(() => Jobs(pos), j => j.Count == 1).Single();
        Assert.Contains("Printer: POS-80\n", Latin1(doc));
        Assert.Contains(rollLine, Latin1(doc));
        Assert.Equal(Cut, doc.Skip(doc.Length - 3));
        Assert.Contains("TEST OK -> POS-80 via Spooler RAW (USB001)", WaitForLog("TEST OK"));
    }

    [Fact]
    public void Window_KickDrawerAndClearStuckQueue_ActOnSelectedPrinter()
    {
        var laser = AddPrinter("Office LaserJet", "USB009", "HP LaserJet Pro", isDefault: true);
        var pos = AddPrinter("POS-80", "USB001", "POS-80 Printer");
        Click("Refresh Printers");

        Click("Kick Drawer");
        Assert.Equal(Kick, WaitFor(() => Jobs(pos), j => j.Count == 1).Single());
        Assert.Contains("Drawer kicked -> POS-80 via Spooler RAW (USB001)", WaitForLog("Drawer kicked"));

        File.WriteAllBytes(Path.Combine(pos, "stuck.prn"), new byte[] { 0x1B, 0x40 });
        File.WriteAllBytes(Path.Combine(laser, "report.prn"), new byte[] { 0x0C });
        Click("Clear Stuck Queue");
        Assert.Empty(Jobs(pos));
        Assert.Single(Jobs(laser));
        Assert.Contains("Queue cleared for 'POS-80'", ConsoleText());
    }

    [Fact]
    public void Window_TestPrintWithNoPrinter_LogsNoPrinterAvailable()
    {
        Click("Refresh Printers");

        Click("Instant Test Print");

        Assert.Contains("No printer available for test print.", WaitForLog("No printer available"));
    }

    [Fact]
    public void Window_LogLinesBeforeWindowShows_AreWrittenOnItsUiThread()
    {
        // A second window, built as Program builds it and pumped on its own thread but never shown,
        // so the warm-up's log line arrives before any window exists.
        var writers = new ConcurrentQueue<int>();
        var ui = 0;
        var text = "";
        var thread = new Thread(() =>
        {
            ui = Thread.CurrentThread.ManagedThreadId;
            using var form = new PrintManagerForm(true);
            var console = _d.AllControls(form).OfType<TextBox>().Single();
            console.TextChanged += (_, _) => writers.Enqueue(Thread.CurrentThread.ManagedThreadId);
            for (var sw = Stopwatch.StartNew(); !console.Text.Contains("Pre-warmed") && sw.ElapsedMilliseconds < 20000; Thread.Sleep(20))
                Application.DoEvents();
            text = console.Text;
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        Assert.Contains("Pre-warmed dual HTML->ESC/POS raster engines ready=True.", text);
        Assert.All(writers, id => Assert.Equal(ui, id));
    }

    [Fact]
    public void Http_ForeignOriginOrGetToActionRoute_IsRefusedAndDoesNothing_TillPageOriginIsServed()
    {
        var pos = AddPrinter("POS-80", "USB001", "POS-80 Printer", isDefault: true);
        Call("/api/printers?refresh=1");
        (HttpStatusCode, bool) Send(HttpMethod method, string path, string? origin, string text = "Hi")
        {
            using var req = new HttpRequestMessage(method, path);
            if (method == HttpMethod.Post) req.Content = new StringContent(JsonSerializer.Serialize(new { printer = "POS-80", text }), Encoding.UTF8, "application/json");
            if (origin != null) req.Headers.Add("Origin", origin);
            using var resp = _http.SendAsync(req).GetAwaiter().GetResult();
            return (resp.StatusCode, resp.Headers.Contains("Access-Control-Allow-Origin"));
        }

        Assert.Equal((HttpStatusCode.Forbidden, false), Send(HttpMethod.Post, "/api/print", "https://example.com"));
        Assert.Equal((HttpStatusCode.Forbidden, false), Send(HttpMethod.Post, "/api/kick-drawer", "https://example.com"));
        Assert.Equal((HttpStatusCode.Forbidden, false), Send(HttpMethod.Post, "/api/shutdown", "https://example.com"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(HttpMethod.Get, "/api/kick-drawer", null).Item1);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(HttpMethod.Get, "/api/shutdown", null).Item1);
        Assert.Equal((HttpStatusCode.OK, true), Send(HttpMethod.Post, "/api/print", "https://fenrodex.pos", "Till"));

        // One queue per printer: once the till page's job is spooled, any earlier one would be too.
        var jobs = WaitFor(() => Jobs(pos), j => j.Any(b => Latin1(b).Contains("Till")));
        Assert.Contains("Till", Latin1(Assert.Single(jobs)));
        Assert.True(Call("/api/health").Json.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Start_ClearsBidiOnUsbThermalPrinterOnly_AndLogsIt()
    {
        // The fixture laid these printers out before the start, each with bidi (0x800) and 0x40 set.
        string Attributes(string printer) => File.ReadAllText(Path.Combine(_d.StartSpool, printer, "attributes"));

        Assert.Equal("64", Attributes("POS-80"));
        Assert.Contains("Bidirectional support disabled on USB thermal printer 'POS-80' (USB001)", _d.DaemonLog());
        Assert.Equal("2112", Attributes("Kitchen Epson"));
        Assert.Equal("2112", Attributes("Office LaserJet"));
    }

    [Fact]
    public void Http_EmptyPrintBody400_UnknownRoute404_InvalidBase64Ignored()
    {
        using var sink = new Sink();

        Assert.Equal(HttpStatusCode.BadRequest, Call("/api/print", "").Status);
        Assert.Equal(HttpStatusCode.NotFound, Call("/api/nope").Status);

        Assert.Equal(HttpStatusCode.OK, Call("/api/print", new { ip = "127.0.0.1", port = sink.Port, escpos = "%%not base64%%", text = "Fallback text" }).Status);
        Assert.Contains("Fallback text\n", Latin1(sink.WaitForConnections(1).Single()));
    }

    [Fact]
    public void PngRaster_LayoutIsInitKickBandsFeedCut_TransparentIsWhite_BadPngEmpty()
    {
        byte[] png;
        using (var bmp = new Bitmap(16, 4, PixelFormat.Format32bppArgb))
        using (var ms = new MemoryStream())
        {
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 16; x++)
                    bmp.SetPixel(x, y, x < 8 ? Color.Black : Color.Transparent);
            bmp.Save(ms, ImageFormat.Png);
            png = ms.ToArray();
        }

        var raster = RawSpoolerEngine.ConvertPngBytesToEscPosRaster(png, 384, autoCut: true, feedLines: 3, kickDrawer: true);

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x10 }, raster.Take(5));
        Assert.Equal(Kick, raster.Skip(5).Take(5));
        // GS v 0: 48 bytes a row, 16x4 scaled to 384 dots gives 96 rows.
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 48, 0, 96, 0 }, raster.Skip(10).Take(8));
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 24).Concat(Enumerable.Repeat((byte)0x00, 24)), raster.Skip(18 + 95 * 48).Take(48));
        Assert.Equal(new byte[] { 0x1B, 0x64, 0x03, 0x1D, 0x56, 0x01 }, raster.Skip(18 + 96 * 48));

        Assert.Empty(RawSpoolerEngine.ConvertPngBytesToEscPosRaster(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, 576, true, 4, false));
    }
}
