/*
 * Serves a small HTTP/1.1 API on the loopback interface and turns its requests into print jobs for
 * network, USB and Windows-driver printers. A background accept loop hands each connection to
 * HandleClientAsync, which reads the request with ReadHttpRequestAsync, checks its Origin, routes
 * by path and replies through WriteHttpResponseAsync. Print and drawer requests become a
 * PrintJobRequest with a queue key derived from the target's IP, port name or printer name. Each
 * key gets its own channel, and that channel's single worker runs ExecuteJobAsync, so jobs for one
 * device run in arrival order while different devices run in parallel. Start must run before
 * requests are served; Dispose cancels the token shared by the accept loop and the queue workers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Diagnostics;

namespace TormeVo;

/// <summary>
/// Local HTTP daemon for browser-based direct printing.
///
/// Routes:
///   GET  /api/health                — liveness + jobsCompleted
///   GET  /api/printers              — list installed Windows printers (cached)
///   GET  /api/printers?refresh=1    — force re-enumeration
///   GET  /api/probe                 — check whether a printer accepts jobs
///   POST /api/kick-drawer           — pulse cash-drawer RJ-11 via the printer
///   POST /api/print                 — render HTML or use provided ESCPOS bytes
///   POST /api/render-escpos         — WYSIWYG: render HTML to ESC/POS bytes only
///   POST /api/shutdown              — request manager exit
///
/// Design rules:
///   - Loopback only (127.0.0.1). Never binds to a public interface.
///   - CORS only for the till page (https://fenrodex.pos) and Vite dev on
///     localhost; a request from any other web origin is refused, and
///     print, kick-drawer and shutdown take POST only.
///   - Async accept loop — never blocks on a slow client.
///   - Per-socket read/write timeouts so one stuck connection cannot
///     stall the listener thread.
///   - All Win32/WebView2 work runs on background threads.
///   - Jobs are queued per-printer in separate Channels to allow parallelism without resource contention.
/// </summary>
public sealed class LocalPrintHttpServer : IDisposable
{
    public const int DefaultPort = 9101;

    /// <summary>
    /// Renders HTML to PNG for thermal output and prints full pages through a driver; it is shared
    /// by every client handler and queue worker.
    /// </summary>
    private readonly WinFormsThermalRasterizer _rasterizer;
    /// <summary>
    /// One token shared by the accept loop, every client handler and every queue worker, so a
    /// single Cancel in Dispose stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly int _port;

    /// <summary>
    /// Set by Start; the accept loop exits as soon as it finds this null.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Changed only through Interlocked.Increment from queue workers, and counts a job once however
    /// many of its copies succeeded.
    /// </summary>
    private int _jobsCompleted;

    // Per-printer concurrent queues
    private readonly ConcurrentDictionary<string, Channel<PrintJobRequest>> _printerQueues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static because the log path is static, so every server instance in the process writes to the
    /// file under the same lock.
    /// </summary>
    private static readonly object _fileLogLock = new object();
    /// <summary>
    /// Log file under the user's local application data folder; Log creates the folder on first
    /// write.
    /// </summary>
    private static readonly string _logFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDexRestaurant", "print-manager.log");

    /// <summary>
    /// Receives each log line with a short time-of-day prefix, unlike the file, which gets the full
    /// date and milliseconds.
    /// </summary>
    public event Action<string>? OnLog;
    /// <summary>
    /// Raised after the /api/shutdown reply has been written; the server does not stop itself here.
    /// </summary>
    public event Action? OnShutdownRequested;

    /// <summary>
    /// Plain read of the counter; the value may lag a concurrent increment.
    /// </summary>
    public int JobsCompleted => _jobsCompleted;

    /// <summary>
    /// Only stores its arguments; nothing is bound or started until Start.
    /// </summary>
    public LocalPrintHttpServer(WinFormsThermalRasterizer rasterizer, int port = DefaultPort)
    {
        _rasterizer = rasterizer;
        _port = port;
    }

    /// <summary>
    /// Binds, starts listening and launches the accept loop in the background, then returns at
    /// once; a port already in use surfaces as an exception from here.
    /// </summary>
    public void Start()
    {
        // Loopback address only, so other machines cannot connect.
        _listener = new TcpListener(IPAddress.Loopback, _port);
        // Turns address reuse off, so a second process cannot bind the same port while this one
        // holds it.
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        // Up to 64 pending connections wait in the OS queue before new ones are refused.
        _listener.Start(backlog: 64);
        Log($"HTTP Print Daemon v1.2.3 listening on http://127.0.0.1:{_port}");
        // Runs when the server starts, before any job is queued, and gets the logger so its
        // results are written out.
        RawSpoolerEngine.DisableBidiOnAllUsbThermalPrintersAsync(Log);
        // The listener is assigned before this task starts, so the loop's null check sees it.
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Writes a line both to OnLog subscribers and to the log file; any file error is swallowed so
    /// that logging can never fail a request or a job.
    /// </summary>
    private void Log(string msg)
    {
    // The file copy carries the full date and milliseconds; the event copy below is shorter.
    var ts = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}";
        OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");
        try
        {
            // Serialises the size check and the write across threads, so two writers cannot both
            // rotate the file or interleave their lines.
            lock (_fileLogLock)
            {
                var dir = System.IO.Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                var fi = new System.IO.FileInfo(_logFilePath);
                // Rotation keeps no backup: once the file exceeds 2 MB the next entry overwrites
                // it, and the file starts again with that one line.
                if (fi.Exists && fi.Length > 2 * 1024 * 1024) // > 2MB rotate
                {
                    System.IO.File.WriteAllText(_logFilePath, ts + Environment.NewLine);
                }
                else
                {
                    System.IO.File.AppendAllText(_logFilePath, ts + Environment.NewLine);
                }
            }
        }
        catch { }
    }
    /// <summary>
    /// Accepts connections until cancelled, giving each one its own task, so a slow client never
    /// holds up the next accept.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                // Throws OperationCanceledException on cancellation, or ObjectDisposedException
                // once Dispose stops the listener; both end the loop below.
                var client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // Turns off Nagle batching so the small JSON replies go out at once.
                client.NoDelay = true;
                // Not awaited: the handler runs on its own and owns the client, disposing it when
                // done.
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other accept error is logged and the loop retries.
                Log("Listener warning: " + ex.Message);
                // Short pause so a persistent accept error does not turn into a busy loop.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Handles one request per connection: read, check origin, route, reply, then close. Any
    /// exception is logged and the connection is dropped without a reply.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            // These sync timeouts cover blocking socket calls; the read timer below covers the
            // async request read.
            client.ReceiveTimeout = 5_000;
            client.SendTimeout    = 5_000;

            try
            {
                // Disposed before the client, so the stream is closed when the handler leaves.
                using var stream = client.GetStream();
                // ReceiveTimeout does not reach async reads: a client that sends no full request in
                // that time is closed.
                using var readTimer = new Timer(_ => client.Close(), null, client.ReceiveTimeout, Timeout.Infinite);
                // Method is empty when the header block never ended, the request line was
                // malformed, or the client closed early.
                var (method, path, body, origin) = await ReadHttpRequestAsync(stream, ct).ConfigureAwait(false);
                // Stops the timer once the request is in, so slow work such as rasterization is
                // not cut off by the 5-second read limit.
                readTimer.Dispose();

                // No usable request, so the connection is closed without a reply.
                if (string.IsNullOrEmpty(method))
                    return;

                // Checked before OPTIONS, so a preflight from a refused origin also gets 403 and
                // no CORS headers.
                if (!IsAllowedOrigin(origin))
                {
                    // CORS headers are left off so the browser also blocks the page from reading
                    // this reply.
                    await WriteHttpResponseAsync(stream, 403, "Forbidden", "{\"ok\":false,\"error\":\"Origin not allowed\"}", ct, cors: false).ConfigureAwait(false);
                    return;
                }

                // Preflight answer: an empty 204 carrying the CORS headers from
                // WriteHttpResponseAsync.
                if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHttpResponseAsync(stream, 204, "No Content", "", ct).ConfigureAwait(false);
                    return;
                }

                // Drops the query and any trailing slash and lowercases the rest, e.g.
                // "/API/Printers/?refresh=1" becomes "/api/printers".
                var cleanPath = path.Split('?')[0].TrimEnd('/').ToLowerInvariant();
                // A bare "/" trims to empty, so it is restored here and served as health.
                if (string.IsNullOrEmpty(cleanPath)) cleanPath = "/";

                // The pattern list binds tighter than &&, so any of these three paths reached with
                // a method other than POST gets 405.
                if (cleanPath is "/api/print" or "/api/kick-drawer" or "/api/shutdown" && !method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHttpResponseAsync(stream, 405, "Method Not Allowed", "{\"ok\":false,\"error\":\"POST required\"}", ct).ConfigureAwait(false);
                    return;
                }

                // Every case writes exactly one response and returns.
                switch (cleanPath)
                {
                    case "/":
                    case "/api/health":
                    {
                        // Reports whether the rasterizer is ready and the job count, so a caller
                        // can check the daemon before sending work.
                        var health = new
                        {
                            ok = true,
                            service = "TormeVo",
                            version = "1.2.3",
                            port = _port,
                            ready = _rasterizer.IsReady,
                            jobsCompleted = _jobsCompleted
                        };
                        await WriteHttpResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(health), ct).ConfigureAwait(false);
                        return;
                    }
                    case "/api/printers":
                    {
                        // Looks for the text anywhere in the raw path, query included, rather than
                        // parsing the query string.
                        var forceRefresh = path.Contains("refresh=1", StringComparison.OrdinalIgnoreCase);
                        // Without refresh the engine may answer from a cached list.
                        var printers = RawSpoolerEngine.GetPrinters(forceRefresh);
                        var json = JsonSerializer.Serialize(printers.Select(p => new
                        {
                            name = p.Name,
                            isDefault = p.IsDefault,
                            portName = p.PortName,
                            driverName = p.DriverName,
                            isOnline = p.IsOnline,
                            isUsb = p.IsUsb,
                            isThermalCandidate = p.IsThermalCandidate
                        }).ToList());
                        await WriteHttpResponseAsync(stream, 200, "OK", json, ct).ConfigureAwait(false);
                        return;
                    }
                    case "/api/probe":
                    {
                        // A missing or empty body leaves target empty, and it is then resolved as
                        // a name.
                        string target = string.Empty;
                        // Malformed JSON throws here and ends in the handler's catch, so no reply
                        // is sent.
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            using var doc = JsonDocument.Parse(body);
                            // "address" wins over "printer" when both are strings.
                            if (doc.RootElement.TryGetProperty("address", out var p1) && p1.ValueKind == JsonValueKind.String)
                                target = p1.GetString() ?? "";
                            else if (doc.RootElement.TryGetProperty("printer", out var p2) && p2.ValueKind == JsonValueKind.String)
                                target = p2.GetString() ?? "";
                        }

                        // An IP target, with optional ":port", is probed over TCP; the port
                        // defaults to 9100.
                        if (TryParseIpEndpoint(target, out var ip, out var pPort))
                        {
                            // Runs on the thread pool so the blocking probe does not hold this
                            // handler's async context.
                            var ok = await Task.Run(() => RawSpoolerEngine.ProbeNetworkPrinter(ip, pPort, 1800), ct).ConfigureAwait(false);
                            await WriteHttpResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(new { ok, online = ok, address = ip, port = pPort }), ct).ConfigureAwait(false);
                            return;
                        }

                        // Name targets are only looked up; ok means a printer resolved, and online
                        // comes from its reported state.
                        var printer = RawSpoolerEngine.ResolveTargetPrinter(target, false);
                        var isOnline = printer != null && printer.IsOnline;
                        await WriteHttpResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(new
                        {
                            ok = printer != null,
                            online = isOnline,
                            name = printer?.Name ?? target,
                            portName = printer?.PortName ?? ""
                        }), ct).ConfigureAwait(false);
                        return;
                    }
                    case "/api/kick-drawer":
                    {
                        // Defaults before the body is read: no name, no IP, port 9100.
                        var printerName = "";
                        var ip = "";
                        // A JSON "port" that is a positive number replaces this default.
                        var port = 9100;

                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            using var doc = JsonDocument.Parse(body);
                            if (doc.RootElement.TryGetProperty("printer", out var p1) && p1.ValueKind == JsonValueKind.String)
                                printerName = p1.GetString()?.Trim() ?? "";
                            if (doc.RootElement.TryGetProperty("ip", out var p2) && p2.ValueKind == JsonValueKind.String)
                                ip = p2.GetString()?.Trim() ?? "";
                            else if (doc.RootElement.TryGetProperty("address", out var p3) && p3.ValueKind == JsonValueKind.String)
                                ip = p3.GetString()?.Trim() ?? "";
                            // Only a positive JSON number is accepted here; a port sent as a
                            // string is ignored.
                            if (doc.RootElement.TryGetProperty("port", out var p4) && p4.ValueKind == JsonValueKind.Number && p4.TryGetInt32(out var prt) && prt > 0)
                                port = prt;
                        }

                        // With no explicit IP, a printer name shaped like an IP endpoint is used
                        // as the TCP target, and its port, default 9100, replaces any body port.
                        if (string.IsNullOrWhiteSpace(ip) && TryParseIpEndpoint(printerName, out var printerIp, out var printerPort))
                        {
                            ip = printerIp;
                            port = printerPort;
                        }
                        else if (!string.IsNullOrWhiteSpace(ip) && TryParseIpEndpoint(ip, out var parsedIp, out var parsedPort))
                        {
                            ip = parsedIp;
                            if (parsedPort != 9100) port = parsedPort;
                        }

                        // The drawer pulse travels as a one-copy raw job without a cut, so it is
                        // serialised with receipts for the same device.
                        var job = new PrintJobRequest
                        {
                            Printer   = printerName,
                            Ip        = ip,
                            Port      = port,
                            EscPosBytes = RawSpoolerEngine.GetCashDrawerKickBytes(),
                            Copies    = 1,
                            AutoCut   = false,
                            Role      = "drawer"
                        };

                        // Derived the same way as for /api/print, so a drawer kick and a receipt
                        // bound for one device share a queue.
                        string queueKey;
                        if (!string.IsNullOrWhiteSpace(job.Ip))
                        {
                            queueKey = $"tcp:{job.Ip}:{job.Port}";
                        }
                        else
                        {
                            // Resolved with the same true flag that /api/print uses for thermal
                            // jobs.
                            var t = RawSpoolerEngine.ResolveTargetPrinter(job.Printer, true);
                            var pName = t?.Name ?? (string.IsNullOrWhiteSpace(job.Printer) ? "default" : job.Printer);
                            var matchIp = Regex.Match(t?.PortName ?? "", @"(?:^|[^0-9])(\d{1,3}(?:\.\d{1,3}){3})(?:$|[^0-9])");
                            // An embedded IP keys with port 9100, so it shares a queue with
                            // explicit jobs to that IP on 9100; otherwise the key is the port name
                            // in upper case, then the printer name.
                            if (matchIp.Success)
                                queueKey = $"tcp:{matchIp.Groups[1].Value}:9100";
                            else if (!string.IsNullOrWhiteSpace(t?.PortName))
                                queueKey = $"port:{t.PortName.Trim().ToUpperInvariant()}";
                            else
                                queueKey = $"win:{pName}";
                        }

                        // The reply only confirms queueing; whether the drawer opened shows up
                        // only in the log.
                        EnqueuePrintJob(queueKey, job);
                        // Sent as soon as the job is queued, before the printer is reached.
                        await WriteHttpResponseAsync(stream, 200, "OK", "{\"ok\":true,\"queued\":true}", ct).ConfigureAwait(false);
                        return;
                    }
                    case "/api/print":
                    {
                        // A print request needs a body; an empty one gets 400, and malformed JSON
                        // ends in the handler's catch with no reply.
                        if (string.IsNullOrWhiteSpace(body))
                        {
                            await WriteHttpResponseAsync(stream, 400, "Bad Request", "{\"ok\":false,\"error\":\"Empty body\"}", ct).ConfigureAwait(false);
                            return;
                        }

                        // ParsePrintJob may already have moved an IP-shaped printer name into Ip,
                        // which sends the job down the TCP branch.
                        var job = ParsePrintJob(body);
                        string queueKey;
                        // Priority 1: explicit TCP IP address — queue by IP:port, fire and forget
                        if (!string.IsNullOrWhiteSpace(job.Ip))
                        {
                            queueKey = $"tcp:{job.Ip}:{job.Port}";
                        }
                        // Priority 2: resolve USB/Windows printer name to a shared queue key.
                        // Two names that point at the same physical hardware MUST share a queue
                        // so only one hits the spooler at a time. Key by: TCP IP from the
                        // resolved printer's port → raw port name (e.g. USB001) → resolved
                        // Windows printer name as last resort.
                        else
                        {
                            // The full-sheet check changes the flag passed to the lookup, so
                            // full-page HTML may resolve to a different printer than thermal HTML.
                            var isFullSheetHtml = WinFormsThermalRasterizer.IsFullSheetHtml(job.PaperSize, job.Html);
                            // The job worker resolves the printer again with the same arguments,
                            // so key and target normally agree.
                            var target = RawSpoolerEngine.ResolveTargetPrinter(job.Printer, !isFullSheetHtml);
                            // Falls back to the requested name, or "default" when none was given,
                            // so the win: key is never empty.
                            var pName = target?.Name ?? (string.IsNullOrWhiteSpace(job.Printer) ? "default" : job.Printer);
                            // Extract an embedded IP from the port name, otherwise
                            // queue by raw port name.
                            var matchIp = Regex.Match(target?.PortName ?? "", @"(?:^|[^0-9])(\d{1,3}(?:\.\d{1,3}){3})(?:$|[^0-9])");
                            // Keys compare case-insensitively, so "win:Kitchen" and "win:KITCHEN"
                            // share one queue.
                            if (matchIp.Success)
                                queueKey = $"tcp:{matchIp.Groups[1].Value}:9100";
                            else if (!string.IsNullOrWhiteSpace(target?.PortName))
                                queueKey = $"port:{target.PortName.Trim().ToUpperInvariant()}";
                            else
                                queueKey = $"win:{pName}";
                        }

                        // Returns without waiting for the job; failures appear only in the log.
                        EnqueuePrintJob(queueKey, job);

                        // copies echoes the already clamped value (1 to 10), not the raw request
                        // field.
                        var jsonResult = JsonSerializer.Serialize(new
                        {
                            ok = true,
                            queued = true,
                            copiesHandled = true,
                            copies = job.Copies,
                            engine = "TormeVo",
                        });
                        await WriteHttpResponseAsync(stream, 200, "OK", jsonResult, ct).ConfigureAwait(false);
                        return;
                    }
                    case "/api/render-escpos":
                    {
                        // Renders without printing; an empty body renders a small test snippet so
                        // the pipeline can be timed.
                        PrintJobRequest job = string.IsNullOrWhiteSpace(body) ? new PrintJobRequest { Html = "<div>Test</div>" } : ParsePrintJob(body);
                        var sw = System.Diagnostics.Stopwatch.StartNew();

                        // WYSIWYG Mode: Always render to match Chromium browser preview
                        var wysiwygWidthPx = job.RollWidthMm <= 58 ? 200 : 280;
                        // Rolls of 58 mm or less render at 200 px into 384 dots, wider rolls at
                        // 280 px into 576 dots, e.g. 80 mm gives 280 and 576.
                        var dotsW = job.RollWidthMm <= 58 ? 384 : 576;

                        // The last argument is false, so this path never uses the kitchen-ticket
                        // rendering that print jobs use.
                        var png = await _rasterizer.RenderHtmlToPngAsync(job.Html, wysiwygWidthPx, false).ConfigureAwait(false);
                        var pngMs = sw.ElapsedMilliseconds;

                        // An empty PNG falls back to the engine's fallback renderer over the raw
                        // HTML instead of failing.
                        var payload = png != null && png.Length > 0
                            ? RawSpoolerEngine.ConvertPngBytesToEscPosRaster(png, dotsW, job.AutoCut, job.FeedLines, kickDrawer: false)
                            : RawSpoolerEngine.RenderFallbackReceiptEscPos(job.Html, dotsW, job.AutoCut, job.FeedLines);

                        // totalMs covers render plus conversion, while pngMs stops after the
                        // render.
                        sw.Stop();
                        var result = JsonSerializer.Serialize(new
                        {
                            ok = payload.Length > 0,
                            pngBytes = png?.Length ?? 0,
                            escposBytes = payload.Length,
                            pngMs,
                            totalMs = sw.ElapsedMilliseconds
                        });
                        await WriteHttpResponseAsync(stream, 200, "OK", result, ct).ConfigureAwait(false);
                        return;
                    }
                    case "/api/shutdown":
                    {
                        // Replied to first so the caller gets an answer before the host starts
                        // shutting down.
                        await WriteHttpResponseAsync(stream, 200, "OK", "{\"ok\":true,\"shuttingDown\":true}", ct).ConfigureAwait(false);
                        // Subscribers decide how to exit; the listener keeps running until
                        // Dispose.
                        OnShutdownRequested?.Invoke();
                        return;
                    }
                    default:
                    {
                        // Any other path gets 404, including paths that differ only by an added
                        // segment.
                        await WriteHttpResponseAsync(stream, 404, "Not Found", "{\"ok\":false,\"error\":\"Not found\"}", ct).ConfigureAwait(false);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers parse errors, I/O errors and the read timer closing the socket; the
                // client is disposed by the using block.
                Log("HTTP client error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes the job to the channel for its key, creating the channel and its worker on the first
    /// job for that key.
    /// </summary>
    public void EnqueuePrintJob(string queueKey, PrintJobRequest job)
    {
        // Each channel has exactly one reader task, so jobs for a key run one at a time in arrival
        // order while different keys run side by side.
        var queue = _printerQueues.GetOrAdd(queueKey, key =>
        {
            // Unbounded and never completed here, so TryWrite always accepts and the HTTP reply
            // never waits on the printer.
            var ch = Channel.CreateUnbounded<PrintJobRequest>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false // HTTP handlers are multi-threaded concurrent writers
            });
            // The worker runs until the shared token is cancelled; it is not stopped when the
            // queue drains.
            _ = Task.Run(() => ProcessPrinterQueueAsync(key, ch.Reader, _cts.Token));
            return ch;
        });
        // The result is not checked; the unbounded channel is never completed here, so the write
        // is taken.
        queue.Writer.TryWrite(job);
    }

    /// <summary>
    /// Drains one queue in order; ExecuteJobAsync catches its own exceptions, so one failed job
    /// does not end the worker.
    /// </summary>
    private async Task ProcessPrinterQueueAsync(string queueKey, ChannelReader<PrintJobRequest> reader, CancellationToken ct)
    {
        try
        {
            // Waits for more jobs when the queue is empty and throws OperationCanceledException on
            // cancellation, which ends the worker quietly.
            await foreach (var job in reader.ReadAllAsync(ct))
            {
                // Awaited before the next read, which keeps a single job in flight per device.
                await ExecuteJobAsync(job).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure ends this worker; its channel stays in the dictionary.
            Log($"Queue worker ({queueKey}) error: " + ex.Message);
        }
    }

    // Strip cash drawer kick from payload for copies 2+
    private static byte[] PayloadForCopy(PrintJobRequest job, byte[] payload, int copy)
    {
        // Leaves the payload as is for the first copy, for jobs without a drawer kick or HTML, for
        // payloads of 10 bytes or fewer, and unless bytes 5 and 6 are ESC 'p' (0x1B 0x70).
        if (copy == 0 || !job.KickDrawer || string.IsNullOrWhiteSpace(job.Html) || payload.Length <= 10 || payload[5] != 0x1B || payload[6] != 0x70)
            return payload;
        // Drops the five bytes at indexes 5 to 9, e.g. a 100-byte payload becomes 95 bytes: 0–4
        // kept, then 10–99.
        var stripped = new byte[payload.Length - 5];
        Buffer.BlockCopy(payload, 0, stripped, 0, 5);
        Buffer.BlockCopy(payload, 10, stripped, 5, payload.Length - 10);
        return stripped;
    }

    /// <summary>
    /// Builds the byte payload for one job and sends every copy, taking the TCP branch when Ip is
    /// set and the Windows/USB branch otherwise. Outcomes are logged, and every exception ends in
    /// this method's catch.
    /// </summary>
    private async Task ExecuteJobAsync(PrintJobRequest job)
    {
        var swTotal = Stopwatch.StartNew();
        long rasterMs = 0;
        // Clamped again here because jobs can also arrive through the public EnqueuePrintJob, e.g.
        // 0 copies becomes 1 and 25 becomes 10.
        var copies = Math.Clamp(job.Copies, 1, 10);
        // A role containing "kot" or "kitchen" in any case switches the rasterizer to its
        // kitchen-ticket mode.
        var isKot = job.Role.Contains("kot", StringComparison.OrdinalIgnoreCase) || job.Role.Contains("kitchen", StringComparison.OrdinalIgnoreCase);

        try
        {
            // TCP branch: build the payload, send it straight to IP:port and return, without
            // touching the Windows spooler.
            if (!string.IsNullOrWhiteSpace(job.Ip))
            {
                // Raw mode prefers supplied ESC/POS bytes and renders text with the fallback
                // renderer rather than rasterizing HTML.
                var isRawMode = string.Equals(job.PrintSpeedMode, "raw_escpos", StringComparison.OrdinalIgnoreCase);

                // 1. Thermal Printer Payload Resolution
                var widthPx = job.RollWidthMm <= 58 ? 200 : 280;
                // Same width rule as /api/render-escpos: 58 mm or less gives 200 px and 384 dots,
                // wider gives 280 and 576.
                var dotsW = job.RollWidthMm <= 58 ? 384 : 576;

                // Outside raw mode, HTML wins over any supplied bytes, so both being present means
                // the HTML is rasterized.
                byte[]? payload = (!isRawMode && !string.IsNullOrWhiteSpace(job.Html)) ? null : job.EscPosBytes;

                if (isRawMode)
                {
                    // Raw mode with no bytes renders Text first, then Html, through the fallback
                    // renderer.
                    if (payload == null || payload.Length == 0)
                    {
                        // Only the fallback text renderer runs here; HTML is not rasterized in raw
                        // mode unless that render leaves the payload empty.
                        if (!string.IsNullOrWhiteSpace(job.Text) || !string.IsNullOrWhiteSpace(job.Html))
                            payload = RawSpoolerEngine.RenderFallbackReceiptEscPos(
                                !string.IsNullOrWhiteSpace(job.Text) ? job.Text! : job.Html!,
                                dotsW,
                                job.AutoCut, job.FeedLines);
                    }
                }
                // Reached with no payload yet, either in HTML mode or when raw mode produced
                // nothing.
                if (payload == null || payload.Length == 0)
                {
                    if (!string.IsNullOrWhiteSpace(job.Html))
                    {
                        var swR = Stopwatch.StartNew();
                        // The drawer kick is built into the raster payload here, which is what
                        // PayloadForCopy later strips for extra copies.
                        var png = await _rasterizer.RenderHtmlToPngAsync(job.Html, widthPx, isKot).ConfigureAwait(false);
                        if (png != null && png.Length > 0)
                            payload = RawSpoolerEngine.ConvertPngBytesToEscPosRaster(png, dotsW, job.AutoCut, job.FeedLines, job.KickDrawer);
                        
                        // A failed rasterization throws rather than printing plain text; the
                        // exception is logged by this method's catch and the job is dropped.
                        if (payload == null || payload.Length == 0) {
                            Log($"WARN HTML rasterization failed in PrintManager for TCP {job.Ip}:{job.Port} - aborting to trigger host fallback");
                            throw new InvalidOperationException("HTML thermal rasterization unavailable in PrintManager");
                        }

                        rasterMs = swR.ElapsedMilliseconds;
                    }
                }
                // Last resort: plain text through the fallback renderer when neither bytes nor
                // HTML produced a payload.
                if (payload == null || payload.Length == 0)
                {
                    if (!string.IsNullOrWhiteSpace(job.Text))
                        payload = RawSpoolerEngine.RenderFallbackReceiptEscPos(job.Text!, dotsW, job.AutoCut, job.FeedLines);
                }

                // Nothing printable, e.g. a job with neither HTML, text nor bytes; it is logged
                // and skipped and not counted.
                if (payload == null || payload.Length == 0)
                {
                    Log($"WARN Empty job skipped for {job.Ip}:{job.Port}");
                    return;
                }

                // 2. Network Transfer Loop
                var swNet = Stopwatch.StartNew();
                // Becomes true if any copy is delivered; error holds the message from the last
                // attempt.
                bool success = false;
                string error = "";
                // A failure on the first copy stops the loop, while a failure on a later copy
                // still lets the remaining copies be tried.
                for (int i = 0; i < copies; i++)
                {
                    // Copies 2 and later may be five bytes shorter when PayloadForCopy strips the
                    // kick.
                    if (RawSpoolerEngine.SendRawToNetworkPrinter(job.Ip!, job.Port, PayloadForCopy(job, payload, i), out error))
                        success = true;
                    else if (i == 0)
                        break;
                }
                swNet.Stop();
                swTotal.Stop();

                // Counted once when at least one copy got through.
                if (success)
                {
                    // Atomic because several queue workers may finish jobs at the same moment.
                    Interlocked.Increment(ref _jobsCompleted);
                    Log($"OK {job.Role.ToUpperInvariant()} (x{copies}) -> TCP {job.Ip}:{job.Port} | {payload.Length / 1024.0:F1} KB | Raster {rasterMs}ms + Net {swNet.ElapsedMilliseconds}ms = {swTotal.ElapsedMilliseconds}ms");
                }
                else
                {
                    Log($"ERR {job.Role.ToUpperInvariant()} -> TCP {job.Ip}:{job.Port} failed: {error}");
                }
                return;
            }

            // 2. Windows / USB Thermal Mode
            var isFullSheetHtml = WinFormsThermalRasterizer.IsFullSheetHtml(job.PaperSize, job.Html);
            // Same lookup as the one that built the queue key, so the job usually goes to the
            // device its queue stands for.
            var target = RawSpoolerEngine.ResolveTargetPrinter(job.Printer, !isFullSheetHtml);

            // With no match the requested name is used as it stands, which may still be empty.
            var resolvedName = target?.Name ?? job.Printer;
            var resolvedPort = target?.PortName ?? "";

            // If still no printer name at all, fail before touching rasterizer.
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                // No target and no name, so the job is logged and dropped before any rendering.
                Log($"ERR No printer found for '{job.Printer}'");
                return;
            }

            // Virtual or full-page printers, judged from the name and driver, always take the
            // driver path when there is HTML.
            var isVirtualFullPage = RawSpoolerEngine.IsVirtualOrFullPagePrinter(resolvedName, target?.DriverName);
            // Counts as real thermal only when the lookup marked it a thermal candidate and it is
            // not virtual.
            var isRealThermal = target?.IsThermalCandidate == true && !isVirtualFullPage;
            // An explicit "windows_driver" mode forces the driver path for HTML jobs.
            var isWinDriver = string.Equals(job.PrintSpeedMode, "windows_driver", StringComparison.OrdinalIgnoreCase);
            var isRawEscPos = string.Equals(job.PrintSpeedMode, "raw_escpos", StringComparison.OrdinalIgnoreCase);

            // Native Windows full-sheet driver rendering
            if (isWinDriver || isVirtualFullPage || (isFullSheetHtml && !isRealThermal))
            {
                // Without HTML the driver path is skipped and the job falls through to the thermal
                // path.
                if (!string.IsNullOrWhiteSpace(job.Html))
                {
                    // True if any copy was accepted by the driver; the loop does not stop when a
                    // copy fails.
                    var printedViaDriver = false;
                    // Each copy is a separate driver job; the PrintFullPageViaDriverAsync calls
                    // run one after another.
                    for (int i = 0; i < copies; i++)
                        if (await _rasterizer.PrintFullPageViaDriverAsync(resolvedName, job.Html, job.RollWidthMm)) printedViaDriver = true;
                    
                    swTotal.Stop();
                    // Counted once, like the TCP branch.
                    if (printedViaDriver) Interlocked.Increment(ref _jobsCompleted);
                    Log($"{(printedViaDriver ? "OK" : "ERR")} FullPage/Driver (x{copies}) -> {resolvedName} via Driver ({swTotal.ElapsedMilliseconds}ms)");
                    return;
                }
            }

            // Thermal Mode Payload Resolution
            var tWidthPx = job.RollWidthMm <= 58 || resolvedName.Contains("58", StringComparison.OrdinalIgnoreCase) ? 200 : 280;
            // The narrow layout is also chosen when the printer name contains "58", whatever roll
            // width the job sent.
            var tDotsW = tWidthPx == 200 ? 384 : 576;

            // Supplied bytes are dropped in favour of rasterizing only when HTML is present and
            // ForceDriver is set or the mode is "fast_raster"; raw mode always keeps them.
            byte[]? rawPayload = (!isRawEscPos && ((job.ForceDriver || string.Equals(job.PrintSpeedMode, "fast_raster", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(job.Html))) ? null : job.EscPosBytes;

            // Raw mode with no bytes renders Text first, then Html, through the fallback renderer,
            // at this branch's dot width.
            if (isRawEscPos)
            {
                if (rawPayload == null || rawPayload.Length == 0)
                {
                    if (!string.IsNullOrWhiteSpace(job.Text) || !string.IsNullOrWhiteSpace(job.Html))
                        rawPayload = RawSpoolerEngine.RenderFallbackReceiptEscPos(
                            !string.IsNullOrWhiteSpace(job.Text) ? job.Text! : job.Html!,
                            tDotsW,
                            job.AutoCut, job.FeedLines);
                }
            }
            // Rasterizes whenever there is still no payload and HTML exists, so plain HTML jobs
            // without bytes end up here too.
            if (rawPayload == null || rawPayload.Length == 0)
            {
                if (!string.IsNullOrWhiteSpace(job.Html))
                {
                    var swR = Stopwatch.StartNew();
                    // Same rendering call as the TCP branch, at the width chosen from roll size
                    // and printer name.
                    var png = await _rasterizer.RenderHtmlToPngAsync(job.Html, tWidthPx, isKot).ConfigureAwait(false);
                    if (png != null && png.Length > 0)
                        rawPayload = RawSpoolerEngine.ConvertPngBytesToEscPosRaster(png, tDotsW, job.AutoCut, job.FeedLines, job.KickDrawer);

                    // A failed rasterization throws instead of falling back to text; the method's
                    // catch logs it and the job is dropped.
                    if (rawPayload == null || rawPayload.Length == 0) {
                        Log($"WARN HTML rasterization failed in PrintManager for '{resolvedName}' - aborting to trigger host fallback");
                        throw new InvalidOperationException("HTML thermal rasterization unavailable in PrintManager");
                    }

                    rasterMs = swR.ElapsedMilliseconds;
                }
            }
            // Text-only jobs, or jobs whose raw render produced nothing, get the fallback receipt
            // renderer.
            if (rawPayload == null || rawPayload.Length == 0)
            {
                // Fallback for raw job/text or image failure
                if (!string.IsNullOrWhiteSpace(job.Text))
                    rawPayload = RawSpoolerEngine.RenderFallbackReceiptEscPos(job.Text!, tDotsW, job.AutoCut, job.FeedLines);
            }

            // Nothing printable, so the job is logged and skipped without touching the spooler.
            if (rawPayload == null || rawPayload.Length == 0)
            {
                Log($"WARN Empty thermal payload skipped for '{resolvedName}'");
                return;
            }

            // Times only the spooler writes, which the success log reports apart from the raster
            // time.
            var swWrite = Stopwatch.StartNew();
            var anySuccess = false;
            string okVia = "", lastErr = "";

            // Same rule as TCP: a failed first copy stops, a later failure does not.
            for (int i = 0; i < copies; i++)
            {
                // Copies after the first have their drawer kick stripped, so the drawer fires once
                // per job.
                var currentPayload = PayloadForCopy(job, rawPayload, i);

                // okVia and lastErr are overwritten on each call, so the log shows the values from
                // the last attempt.
                if (RawSpoolerEngine.SendRawToWindowsPrinter(resolvedName, resolvedPort, currentPayload, out okVia, out lastErr))
                {
                    anySuccess = true;
                }
                else if (i == 0)
                {
                    break;
                }
            }
            swWrite.Stop();
            swTotal.Stop();

            // Counted once per job however many copies landed.
            if (anySuccess)
            {
                Interlocked.Increment(ref _jobsCompleted);
                // Logs the requested name when it differs from the resolved one, which shows when
                // a lookup substituted another printer.
                var originWarn = !string.IsNullOrWhiteSpace(job.Printer) && !job.Printer.Equals(resolvedName, StringComparison.OrdinalIgnoreCase) ? $" (from '{job.Printer}')" : "";
                Log($"OK {job.Role.ToUpperInvariant()} (x{copies}) -> {resolvedName}{originWarn} via {okVia} | {rawPayload.Length / 1024.0:F1} KB | Raster {rasterMs}ms + Write {swWrite.ElapsedMilliseconds}ms = {swTotal.ElapsedMilliseconds}ms");
            }
            else
            {
                Log($"ERR {job.Role.ToUpperInvariant()} -> {resolvedName} failed: {lastErr}");
            }
        }
        catch (Exception ex)
        {
            // Catches the rasterization throws above and any exception from the engines, logs it,
            // and the worker moves on to the next job.
            Log("ERR Print job exception: " + ex.Message);
        }
    }

    // Native callers (the shell, curl) send no Origin; a browser sends the page's own.
    private static bool IsAllowedOrigin(string origin) =>
        origin.Length == 0
        || origin.Equals("https://fenrodex.pos", StringComparison.OrdinalIgnoreCase)
        || Regex.IsMatch(origin, @"^http://(localhost|127\.0\.0\.1)(:\d{1,5})?$", RegexOptions.IgnoreCase);

    private static bool TryParseIpEndpoint(string input, out string ip, out int port)
    {
        ip = "";
        port = 9100;
        // Outputs keep the empty IP and port 9100 when returning false, so callers can read them
        // either way.
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Anchored at both ends; the pattern checks the shape, one to three digits per part, not
        // each part's numeric range.
        var match = Regex.Match(input.Trim(), @"^(\d{1,3}(?:\.\d{1,3}){3})(?::(\d{1,5}))?$");
        if (!match.Success) return false;

        // The IP is returned as the matched text, not normalised.
        ip = match.Groups[1].Value;
        // A port outside 1–65535 still returns true but keeps 9100.
        if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var p) && p > 0 && p <= 65535)
            port = p;
        return true;
    }

    // --------------------------------------------------------------
    // Request parsing
    // --------------------------------------------------------------

    private static PrintJobRequest ParsePrintJob(string json)
    {
        // Starts from the PrintJobRequest defaults; each field below changes it only when present
        // with an accepted JSON kind.
        var job = new PrintJobRequest();

        // Invalid JSON throws here and ends in the client handler's catch, so the request gets no
        // reply.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A JSON array or scalar yields a job of defaults instead of an error.
        if (root.ValueKind != JsonValueKind.Object)
            return job;

        // String fields
        if (root.TryGetProperty("printer", out var printerEl) &&
            printerEl.ValueKind == JsonValueKind.String)
        {
            // Trimmed, so names with surrounding spaces still resolve.
            job.Printer = printerEl.GetString()?.Trim() ?? "";
        }

        // "ip" wins over "address"; blank strings count as absent.
        if (root.TryGetProperty("ip", out var ipEl) &&
            ipEl.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(ipEl.GetString()))
        {
            job.Ip = ipEl.GetString()!.Trim();
        }
        else if (root.TryGetProperty("address", out var addrEl) &&
                 addrEl.ValueKind == JsonValueKind.String &&
                 !string.IsNullOrWhiteSpace(addrEl.GetString()))
        {
            job.Ip = addrEl.GetString()!.Trim();
        }

        // Accepts a positive number or a numeric string; zero, negatives and other kinds keep the
        // default.
        if (root.TryGetProperty("port", out var portEl))
        {
            // A numeric string such as "9101" is accepted here, unlike /api/kick-drawer, which
            // takes numbers only.
            if (portEl.ValueKind == JsonValueKind.Number && portEl.TryGetInt32(out var pNum) && pNum > 0)
                job.Port = pNum;
            else if (portEl.ValueKind == JsonValueKind.String && int.TryParse(portEl.GetString(), out var pStr) && pStr > 0)
                job.Port = pStr;
        }

        // If ip is specified but contains port (e.g., "192.168.1.100:9100"), parse it out
        if (!string.IsNullOrWhiteSpace(job.Ip) && TryParseIpEndpoint(job.Ip, out var parsedIp, out var parsedPort))
        {
            job.Ip = parsedIp;
            if (parsedPort != 9100) job.Port = parsedPort;
        }
        // If printer name itself is an IP address (common in manual ESC/POS targets)
        else if (string.IsNullOrWhiteSpace(job.Ip) && TryParseIpEndpoint(job.Printer, out var printerIp, out var printerPort))
        {
            // A printer name shaped like an IP endpoint becomes the TCP target, and its port,
            // default 9100, replaces any body port.
            job.Ip = printerIp;
            job.Port = printerPort;
        }

        // Kept exactly as sent, untrimmed, so an HTML string of only whitespace still counts as no
        // HTML later.
        if (root.TryGetProperty("html", out var htmlEl) &&
            htmlEl.ValueKind == JsonValueKind.String)
        {
            job.Html = htmlEl.GetString() ?? "";
        }

        if (root.TryGetProperty("text", out var textEl) &&
            textEl.ValueKind == JsonValueKind.String)
        {
            job.Text = textEl.GetString() ?? "";
        }

        // Raw ESC/POS bytes arrive as a base64 string.
        if (root.TryGetProperty("escpos", out var escposEl) &&
            escposEl.ValueKind == JsonValueKind.String)
        {
            // Invalid base64 is ignored, so the job falls back to HTML or text.
            var base64 = escposEl.GetString() ?? "";
            if (!string.IsNullOrWhiteSpace(base64))
            {
                try
                {
                    // Raw mode sends these bytes as they are, while other modes may replace them
                    // with rasterized HTML.
                    job.EscPosBytes = Convert.FromBase64String(base64);
                }
                catch
                {
                    // Ignore invalid base64
                }
            }
        }

        // Copies
        if (root.TryGetProperty("copies", out var cEl))
        {
            // Positive values are clamped to 1–10, e.g. 25 becomes 10; zero and negatives keep the
            // default.
            if (cEl.ValueKind == JsonValueKind.Number && cEl.TryGetInt32(out var cNum) && cNum > 0)
                job.Copies = Math.Clamp(cNum, 1, 10);
            else if (cEl.ValueKind == JsonValueKind.String && int.TryParse(cEl.GetString(), out var cStr) && cStr > 0)
                job.Copies = Math.Clamp(cStr, 1, 10);
        }

        // Roll width
        if (root.TryGetProperty("rollWidth", out var rwEl))
        {
            // Any positive value is taken; ExecuteJobAsync only asks whether it is 58 or less.
            if (rwEl.ValueKind == JsonValueKind.Number && rwEl.TryGetInt32(out var rwNum) && rwNum > 0)
                job.RollWidthMm = rwNum;
            else if (rwEl.ValueKind == JsonValueKind.String && int.TryParse(rwEl.GetString(), out var rwStr) && rwStr > 0)
                job.RollWidthMm = rwStr;
        }

        // A "width" from 1 to 34 forces a 58 mm roll, overriding rollWidth; other values are
        // ignored.
        if (root.TryGetProperty("width", out var wEl) &&
            wEl.ValueKind == JsonValueKind.Number &&
            wEl.TryGetInt32(out var wNum) &&
            wNum > 0 &&
            wNum <= 34)
        {
            // Overrides any rollWidth read above.
            job.RollWidthMm = 58;
        }

        // Boolean-like fields
        if (root.TryGetProperty("forceDriver", out var fdEl))
        {
            // True only for JSON true or the exact lowercase string "true".
            job.ForceDriver = fdEl.ValueKind == JsonValueKind.True ||
                              (fdEl.ValueKind == JsonValueKind.String && fdEl.GetString() == "true");
        }

        // Trimmed but case kept; ExecuteJobAsync compares modes case-insensitively.
        if (root.TryGetProperty("printSpeedMode", out var psmEl) &&
            psmEl.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(psmEl.GetString()))
        {
            job.PrintSpeedMode = psmEl.GetString()!.Trim();
        }

        // Passed with the HTML to IsFullSheetHtml, which picks between full-page and thermal
        // handling.
        if (root.TryGetProperty("paperSize", out var psEl) &&
            psEl.ValueKind == JsonValueKind.String)
        {
            job.PaperSize = psEl.GetString() ?? "";
        }

        // Cut toggle
        if (root.TryGetProperty("cut", out var cutEl) &&
            cutEl.ValueKind == JsonValueKind.False)
        {
            // Only an explicit JSON false turns off the cut; anything else keeps the default.
            job.AutoCut = false;
        }

        // Feed lines
        if (root.TryGetProperty("feedLines", out var flEl) &&
            flEl.ValueKind == JsonValueKind.Number &&
            flEl.TryGetInt32(out var flNum))
        {
            // Any integer is clamped to 1–10, so 0 becomes 1 and 50 becomes 10.
            job.FeedLines = Math.Clamp(flNum, 1, 10);
        }

        // Cash drawer kick (RJ-11 over printer cable)
        if (root.TryGetProperty("kickDrawer", out var kdEl) &&
            kdEl.ValueKind == JsonValueKind.True)
        {
            // Only JSON true enables the kick, and PayloadForCopy drops it from copies after the
            // first.
            job.KickDrawer = true;
        }

        // Role label for logs
        if (root.TryGetProperty("role", out var roleEl) &&
            roleEl.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(roleEl.GetString()))
        {
            // Blank roles keep the default; the value shows up in the logs and picks
            // kitchen-ticket rendering.
            job.Role = roleEl.GetString()!.Trim();
        }

        // All limits are applied by now, but whether the printer exists is checked later by the
        // queue worker.
        return job;
    }

    // --------------------------------------------------------------
    // Raw HTTP/1.1 I/O helpers (minimal, no dependencies)
    // --------------------------------------------------------------

    private static async Task<(string Method, string Path, string Body, string Origin)> ReadHttpRequestAsync(
        NetworkStream stream, CancellationToken ct)
    {
        // The header scan stops once the buffer reaches this size; a request without a terminator
        // by then is treated as empty.
        const int MaxHeaderSize = 64 * 1024;
        // Bodies larger than 12 MB are discarded and the request continues with an empty body.
        const int MaxBodySize   = 12 * 1024 * 1024;

        // Reads arrive in chunks of up to 8 KB, and a chunk may hold the headers plus part of the
        // body.
        var chunk = new byte[8 * 1024];
        using var rawBuf = new MemoryStream();

        // Efficient header-boundary detection across chunks
        int headerEndIndex = -1;
        // The limit is checked before each read, so the buffer may pass 64 KB by at most one
        // chunk.
        while (rawBuf.Length < MaxHeaderSize)
        {
            // A peer that closes early returns 0, which ends the loop without a header terminator.
            var dataRead = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct).ConfigureAwait(false);
            if (dataRead <= 0) break;

            // Starts three bytes back so a CRLFCRLF split across reads is still found, e.g.
            // "\r\n\r" at the end of one chunk and "\n" in the next.
            int scanStart = Math.Max(0, (int)rawBuf.Length - 3);
            rawBuf.Write(chunk, 0, dataRead);

            // Reads the MemoryStream's own buffer without copying on each pass.
            if (rawBuf.TryGetBuffer(out var bufSeg))
            {
                var span = bufSeg.AsSpan(0, (int)rawBuf.Length);
                // Stops four bytes short so the four-byte compare stays inside the data.
                for (int i = scanStart; i <= span.Length - 4; i++)
                {
                    if (span[i] == '\r' && span[i + 1] == '\n' && span[i + 2] == '\r' && span[i + 3] == '\n')
                    {
                        // Index of the first body byte, just past the blank line.
                        headerEndIndex = i + 4;
                        break;
                    }
                }
                if (headerEndIndex >= 0) break;
            }
        }

        // Empty read or no blank line gives an empty method, which the caller drops without a
        // reply.
        if (rawBuf.Length == 0 || headerEndIndex < 0) return ("", "", "", "");

        // Copies once, after the scan, since the body bytes are taken from this array.
        var bufBytes = rawBuf.ToArray();

        // Split headers and body
        var headerBlock = System.Text.Encoding.ASCII.GetString(bufBytes, 0, headerEndIndex - 4);
        // Header bytes are decoded as ASCII, so any non-ASCII byte in a header turns into '?'.
        var headerLines = headerBlock.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (headerLines.Length == 0) return ("", "", "", "");

        // Split on single spaces; token 0 is the method and token 1 the target path with its
        // query.
        var requestLine = headerLines[0].Split(' ');
        if (requestLine.Length < 2) return ("", "", "", "");

        // The HTTP version token, if present, is ignored.
        var method = requestLine[0].Trim();
        var path = requestLine[1].Trim();

        var contentLength = 0;
        var origin = "";
        foreach (var h in headerLines.Skip(1))
        {
            var colon = h.IndexOf(':');
            if (colon <= 0) continue;

            var name = h.Substring(0, colon).Trim();
            var value = h.Substring(colon + 1).Trim();

            // Header names match case-insensitively, and a repeated header keeps its last value.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                // An unparsable length leaves 0, which means no body.
                int.TryParse(value, out contentLength);
            }
            else if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
            {
                origin = value;
            }
        }

        // Missing, zero or oversized lengths return with an empty body, but the method, path and
        // origin are still used.
        if (contentLength <= 0 || contentLength > MaxBodySize)
            return (method, path, "", origin);

        // Sized from Content-Length; bytes past this length already in the buffer are ignored.
        var bodyBytes = new byte[contentLength];
        // Takes what the header reads already pulled in, e.g. length 500 with 300 bytes after the
        // headers copies 300 and reads 200 more.
        var bytesAlreadyInChunk = Math.Min(contentLength, bufBytes.Length - headerEndIndex);
        if (bytesAlreadyInChunk > 0)
            Buffer.BlockCopy(bufBytes, headerEndIndex, bodyBytes, 0, bytesAlreadyInChunk);

        // Keeps reading until the declared length arrives.
        var offset = bytesAlreadyInChunk;
        while (offset < contentLength)
        {
            var read = await stream.ReadAsync(bodyBytes.AsMemory(offset, contentLength - offset), ct).ConfigureAwait(false);
            // If the peer closes early the body is shorter than declared, and only the bytes
            // received are decoded.
            if (read <= 0) break;
            offset += read;
        }

        // Decoded as UTF-8, so multi-byte characters are counted in bytes against Content-Length.
        var body = Encoding.UTF8.GetString(bodyBytes, 0, offset);
        return (method, path, body, origin);
    }

    /// <summary>
    /// Writes a complete response with an exact Content-Length and Connection: close, since each
    /// connection carries one request.
    /// </summary>
    private static async Task WriteHttpResponseAsync(
        NetworkStream stream, int statusCode, string statusText, string jsonBody, CancellationToken ct, bool cors = true)
    {
        // Content-Length uses the UTF-8 byte count, not the character count, so non-ASCII JSON is
        // sized right.
        var payload = string.IsNullOrEmpty(jsonBody)
            ? Array.Empty<byte>()
            : Encoding.UTF8.GetBytes(jsonBody);

        // CORS headers allow any origin; only refused origins, sent with cors false, get none,
        // because the origin check already ran.
        var header =
            $"HTTP/1.1 {statusCode} {statusText}\r\n" +
            "Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {payload.Length}\r\n" +
            (cors ? "Access-Control-Allow-Origin: *\r\n" +
            "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
            "Access-Control-Allow-Headers: *\r\n" +
            "Access-Control-Allow-Private-Network: true\r\n" : "") +
            "Connection: close\r\n" +
            "\r\n";

        // Headers are pure ASCII, so this encoding keeps every byte.
        var headerBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);
        // An empty body, as for 204, is skipped so nothing more is written.
        if (payload.Length > 0)
            await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        // Flushes before the caller returns and the using blocks close the socket.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops accepting and ends the queue workers; a job already running is not interrupted between
    /// its own steps.
    /// </summary>
    public void Dispose()
    {
        // Cancels first so the accept loop and workers see cancellation before the listener goes
        // away.
        _cts.Cancel();
        // Stopping the listener wakes a pending accept, and any error from stopping is ignored.
        try { _listener?.Stop(); } catch { }
        // Disposed last; tasks that read the token later may throw ObjectDisposedException, which
        // their catches handle.
        _cts.Dispose();
    }
}
