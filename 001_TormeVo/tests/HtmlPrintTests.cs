/*
 * HTML jobs in the running print manager (the daemon shared with PrintManagerTests): receipt HTML
 * is drawn by the rasterizer's views and sent as GS v 0 raster, or printed as a page on the driver
 * path. Each test adds its printers to the daemon's spooler folder and refreshes the printer list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace TormeVo.Tests;

[Collection(DaemonCollection.Name)]
public sealed class HtmlPrintTests : IDisposable
{
    private const string Receipt = "<html><head><style>body { font: 12px monospace }</style></head><body>"
                                 + "<div>Table 4</div><div>Chicken shawarma plate 1 x 18.00</div><div>Total 18.00 SAR</div></body></html>";
    private static readonly byte[] Init = { 0x1B, 0x40, 0x1B, 0x74, 0x10 };
    private static readonly byte[] Kick = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    private readonly DaemonFixture _d;
    private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9101"), Timeout = TimeSpan.FromSeconds(30) };

    public HtmlPrintTests(DaemonFixture daemon)
    {
        _d = daemon;
    }

    public void Dispose()
    {
        _http.Dispose();
        _d.ClearSpool();
    }

    private JsonElement Call(string path, object? body = null)
    {
        using var resp = body == null
            ? _http.GetAsync(path).GetAwaiter().GetResult()
            : _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        return JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.Clone();
    }

    private string AddPrinter(string name, string port, string driver)
    {
        var dir = DaemonFixture.AddPrinter(_d.Spool, name, port, driver);
        Call("/api/printers?refresh=1");
        return dir;
    }

    private static byte[][] WaitForJobs(string dir, int count) =>
        DaemonFixture.WaitFor(() => Directory.GetFiles(dir, "*.prn").OrderBy(f => f).Select(File.ReadAllBytes).ToArray(), j => j.Length >= count);

    private string WaitForLog(string line) => DaemonFixture.WaitFor(_d.DaemonLog, t => t.Contains(line));

    /// <summary>
    /// Init (bytes 0..4), the drawer kick (5..9) when asked, then GS v 0 bands rowBytes wide that
    /// carry some black dots.
    /// </summary>
    private static void AssertRaster(byte[] job, int rowBytes, bool kick)
    {
        Assert.Equal(Init, job.Take(5));
        Assert.Equal(kick, job.Skip(5).Take(5).SequenceEqual(Kick));
        int band = kick ? 10 : 5;
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, (byte)rowBytes, 0 }, job.Skip(band).Take(6));
        int rows = job[band + 6] | (job[band + 7] << 8);
        Assert.Contains(job.Skip(band + 8).Take(rows * rowBytes), b => b != 0);
    }

    [Fact]
    public void Health_ReportsReadyOnceRasterizerWarmedUp()
    {
        var health = DaemonFixture.WaitFor(() => Call("/api/health"), h => h.GetProperty("ready").GetBoolean());

        Assert.True(health.GetProperty("ready").GetBoolean());
    }

    [Theory]
    [InlineData("POS-80", 80, 72)]
    [InlineData("POS-80", 58, 48)]
    [InlineData("POS-58 Bar", 80, 48)]
    public void PrintHtml_ToSpoolerPrinter_RasterForRoll_KickOnlyInFirstCopy(string printer, int rollWidth, int rowBytes)
    {
        var dir = AddPrinter(printer, "USB001", printer + " Printer");

        Call("/api/print", new { printer, html = Receipt, rollWidth, kickDrawer = true, copies = 2 });

        var jobs = WaitForJobs(dir, 2);
        Assert.Equal(2, jobs.Length);
        AssertRaster(jobs[0], rowBytes, kick: true);
        AssertRaster(jobs[1], rowBytes, kick: false);
        Assert.Equal(jobs[0].Skip(10), jobs[1].Skip(5));
    }

    [Fact]
    public void PrintHtml_TwoCopiesToIpListener_KickOnlyInFirstCopy()
    {
        using var sink = new PrintManagerTests.Sink();

        Call("/api/print", new { ip = "127.0.0.1", port = sink.Port, html = Receipt, kickDrawer = true, copies = 2 });

        var copies = sink.WaitForConnections(2);
        Assert.Equal(2, copies.Length);
        AssertRaster(copies[0], 72, kick: true);
        AssertRaster(copies[1], 72, kick: false);
    }

    [Fact]
    public void RenderEscPos_AnswersOkWithPngAndRasterSizes_RasterFollowsContent()
    {
        var json = Call("/api/render-escpos", new { html = Receipt });
        var longReceipt = Call("/api/render-escpos", new { html = Receipt.Replace("<div>Table 4</div>", string.Concat(Enumerable.Repeat("<div>Hummus 1 x 12.00</div>", 40))) });

        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.True(json.GetProperty("pngBytes").GetInt32() > 64);
        // A picture at least 160 px tall scaled to 576 dots, not the text-mode fallback.
        Assert.True(json.GetProperty("escposBytes").GetInt32() > 72 * 160);
        Assert.True(json.GetProperty("escposBytes").GetInt32() < longReceipt.GetProperty("escposBytes").GetInt32());
    }

    [Theory]
    [InlineData("POS-80", "POS-80 Printer", "windows_driver", "", Receipt)]
    [InlineData("Front Desk", "Canon LBP6030", "fast_raster", "A4", Receipt)]
    [InlineData("Back Office", "Canon LBP6030", "fast_raster", "", "<html><head><style>@page { size: A4 }</style></head><body><div>Monthly sales report</div></body></html>")]
    public void PrintHtml_DriverModeOrA4ToNonThermal_PageReachesPrinterThroughDriverPath(string printer, string driver, string printSpeedMode, string paperSize, string html)
    {
        var dir = AddPrinter(printer, "USB005", driver);

        Call("/api/print", new { printer, html, printSpeedMode, paperSize });

        var page = WaitForJobs(dir, 1).Single();
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, page.Take(4));
        Assert.Contains($"OK FullPage/Driver (x1) -> {printer} via Driver", WaitForLog($"FullPage/Driver (x1) -> {printer}"));
    }

    [Fact]
    public void PrintHtml_KotRole_UsesKitchenViewAlongsideReceiptView()
    {
        var kitchen = AddPrinter("Kitchen POS", "USB002", "POS-80 Printer");
        var counter = AddPrinter("Counter POS", "USB003", "POS-80 Printer");

        Call("/api/print", new { printer = "Kitchen POS", html = Receipt, role = "kot", rollWidth = 58 });
        Call("/api/print", new { printer = "Counter POS", html = Receipt, role = "receipt" });

        AssertRaster(WaitForJobs(kitchen, 1).Single(), 48, kick: false);
        AssertRaster(WaitForJobs(counter, 1).Single(), 72, kick: false);
    }
}
