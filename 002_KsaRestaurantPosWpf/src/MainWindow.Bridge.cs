/*
 * Answers the till page's calls made through window.zalrevoHost (the script built by
 * GetZalrevoBridgeScript). Each message {_zalrevoBridgeId, id, channel, payload, arg} is routed by
 * its channel to a service or a window helper, and the answer goes back to the page as
 * {_zalrevoBridgeId, id, result}, or as {_zalrevoBridgeId, id, error: {message, code}} when the
 * call fails. Database, network, serial and file work runs on the thread pool; the handler itself
 * stays on the UI thread, so every answer is posted from there. Print jobs are queued on the print
 * order channel and answered at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using KsaRestaurantPos.Wpf.Services.Database;
using KsaRestaurantPos.Wpf.Services.Hardware;
using KsaRestaurantPos.Wpf.Services.License;
using KsaRestaurantPos.Wpf.Services.Update;

namespace KsaRestaurantPos.Wpf
{
    public partial class MainWindow : Window
    {
        private object? _lastUpdateCheck;
        private bool _isFullScreen;
        private WindowState _stateBeforeFullScreen;

        /// <summary>
        /// Raised on the UI thread. Every await below resumes there, so the reply is posted from the
        /// UI thread; an exception anywhere becomes the error reply, with code "internal" unless the
        /// exception carries its own.
        /// </summary>
        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string? bridgeId = null;
            string? id = null;
            string reply;
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var msg = doc.RootElement;
                bridgeId = BridgeStr(msg, "_zalrevoBridgeId");
                id = BridgeStr(msg, "id") ?? bridgeId;
                var payload = (msg.TryGetProperty("payload", out var p) ? p : msg.GetProperty("arg")).Clone();
                var result = await HandleBridgeCallAsync(BridgeStr(msg, "channel") ?? "", payload);
                reply = JsonSerializer.Serialize(new { _zalrevoBridgeId = bridgeId, id, result }, JsonOpts);
            }
            catch (Exception ex)
            {
                reply = JsonSerializer.Serialize(new { _zalrevoBridgeId = bridgeId, id, error = new { message = ex.Message, code = ex.Data["code"] as string ?? "internal" } }, JsonOpts);
            }
            try { PosWebView.CoreWebView2?.PostWebMessageAsJson(reply); } catch { }
        }

        private async Task<object?> HandleBridgeCallAsync(string channel, JsonElement p)
        {
            switch (channel)
            {
                // ── Documents and database status ───────────────────────────────────
                case "zalrevo:db":
                {
                    // ExecuteOp answers {result} or {error: {message}}.
                    using var res = JsonDocument.Parse(await _dbService.ExecuteOpAsync(p.GetRawText()));
                    if (res.RootElement.TryGetProperty("error", out var err))
                        throw new InvalidOperationException(BridgeStr(err, "message") ?? "Database error.");
                    return res.RootElement.TryGetProperty("result", out var r) ? r.Clone() : null;
                }
                case "zalrevo:status":
                    return DbStatus();

                // ── Users and sessions ──────────────────────────────────────────────
                case "zalrevo:auth:login":
                case "zalrevo:auth:loginPin":
                {
                    var session = await Task.Run(() => _dbService.Authenticate(p.GetRawText()));
                    if (session == null) throw BridgeError("unauthorized", "Invalid user name, password or PIN.");
                    _currentSession = session;
                    JsonElement user = _currentSession.user;
                    txtActiveUser.Text = "👤 " + (BridgeStr(user, "name") ?? BridgeStr(user, "id"));
                    return session;
                }
                case "zalrevo:auth:logout":
                    _currentSession = null;
                    ResetActiveUserText();
                    return new { ok = true };
                case "zalrevo:auth:me":
                    return _currentSession == null ? null : (object)_currentSession.user;
                case "zalrevo:auth:status":
                {
                    bool loggedIn = _currentSession != null;
                    var hasUsers = await Task.Run(() => _dbService.ListUsers().Count > 0);
                    return new { loggedIn, hasUsers };
                }
                case "zalrevo:auth:list":
                    return await Task.Run(() => _dbService.ListUsers());
                case "zalrevo:auth:create":
                    return await Task.Run(() => _dbService.CreateUser(p));
                case "zalrevo:auth:update":
                {
                    // A patch left undefined by the page is absent; UpdateUser then changes nothing.
                    p.TryGetProperty("patch", out var patch);
                    return await Task.Run(() => _dbService.UpdateUser(BridgeStr(p, "id") ?? "", patch));
                }
                case "zalrevo:auth:delete":
                {
                    string error = "";
                    var ok = await Task.Run(() => _dbService.DeleteUser(BridgeStr(p, "id") ?? "", out error));
                    return new { ok, error };
                }
                case "zalrevo:auth:setup":
                {
                    if (await Task.Run(() => _dbService.ListUsers().Count > 0))
                        throw BridgeError("already_setup", "Setup is done: users already exist.");
                    var admin = JsonNode.Parse(p.GetRawText())!.AsObject();
                    admin["role"] = "admin";
                    return await Task.Run(() => _dbService.CreateUser(JsonSerializer.SerializeToElement(admin)));
                }

                // ── Licence ─────────────────────────────────────────────────────────
                case "zalrevo:license:check":
                case "zalrevo:license:heartbeat":
                    return await Task.Run(() => GetCurrentLicense());
                case "zalrevo:license:activate":
                case "zalrevo:license:applyToken":
                {
                    var key = BridgeStr(p, "licenseKey") ?? BridgeStr(p, "token") ?? "";
                    var (success, message) = await Task.Run(() => _licenseService.Activate(key, _dbService));
                    UpdateTitleAndStatus();
                    return new { success, message, license = await Task.Run(() => GetCurrentLicense()) };
                }
                case "zalrevo:license:inspectToken":
                {
                    var valid = LicenseService.VerifyCryptographicToken(BridgeStr(p, "token") ?? "", _licenseService.MachineId, out var payload, out var error);
                    return new { valid, error, payload };
                }
                case "zalrevo:license:deactivate":
                    _licenseService.Deactivate();
                    UpdateTitleAndStatus();
                    return await Task.Run(() => GetCurrentLicense());
                case "zalrevo:license:nodeId":
                    return _licenseService.MachineId;
                case "zalrevo:license:setTrialMode":
                {
                    var mode = BridgeStr(p, "mode") ?? "";
                    var license = await Task.Run(() => _licenseService.SetTrialMode(mode, _dbService));
                    UpdateTitleAndStatus();
                    return license;
                }

                // ── Updates ─────────────────────────────────────────────────────────
                case "zalrevo:update:check":
                    return _lastUpdateCheck = await _updateService.CheckForUpdateAsync(BridgeStr(p, "url"));
                case "zalrevo:update:fetch":
                {
                    var url = BridgeStr(p, "url");
                    return await Task.Run(() => _updateService.FetchUpdateAsync(url, OnUpdateProgressChanged));
                }
                case "zalrevo:update:install":
                case "zalrevo:update:apply":
                    return _updateService.ApplyUpdate();
                case "zalrevo:update:status":
                    return new { lastCheck = _lastUpdateCheck, patchReady = _updateService.IsPatchReady, currentVersion = UpdateService.CurrentVersion };
                case "zalrevo:version":
                    return UpdateService.CurrentVersion;

                // ── Database setup and cloud sync ───────────────────────────────────
                case "zalrevo:db:options":
                {
                    var config = JsonSerializer.SerializeToNode(DbConfig.Load(), JsonOpts)!.AsObject();
                    config.Remove("Password");
                    config.Remove("passwordEncrypted");
                    return await Task.Run(() => new { config, instances = DbConfig.DetectLocalInstances(), postgresPortOpen = DbConfig.IsPostgresPortOpen() });
                }
                case "zalrevo:db:test":
                {
                    var cfg = ReadDbConfig(p);
                    if (BridgeStr(p, "store") == "aws")
                    {
                        var (awsOk, awsMessage) = await DbConfig.TestAwsLambdaAsync(cfg.AwsLambdaUrl, cfg.AwsApiKey);
                        return new { ok = awsOk, message = awsMessage };
                    }
                    string error = "", version = "";
                    var ok = await Task.Run(() => DatabaseService.TestConnection(cfg, out error, out version));
                    return new { ok, message = ok ? version : error };
                }
                case "zalrevo:db:choose":
                {
                    var cfg = ReadDbConfig(p);
                    string error = "";
                    if (!await Task.Run(() => DatabaseService.EnsureDatabaseAndTablesCreated(cfg, out error)))
                        throw new InvalidOperationException(error);
                    // Reinitialize saves the given config before switching to it; the tables exist now.
                    await Task.Run(() => _dbService.Reinitialize(cfg, ensureSchema: false));
                    UpdateTitleAndStatus();
                    return DbStatus();
                }
                case "zalrevo:db:sync":
                case "zalrevo:sync:now":
                    return SyncResult(await Task.Run(() => _dbService.SyncWithAwsLambdaAsync(BridgeBool(p, "full"), BridgeBool(p, "resetLocal"), BridgeBool(p, "pullOnly"))));
                case "zalrevo:db:resetAndPullFromCloud":
                    return SyncResult(await Task.Run(() => _dbService.ResetLocalAndPullFromAwsAsync()));
                case "zalrevo:db:restart":
                    await Task.Run(() => _dbService.Reinitialize());
                    UpdateTitleAndStatus();
                    return DbStatus();
                case "zalrevo:db:vacuum":
                    await Task.Run(() => _dbService.VacuumLocalStore());
                    return new { ok = true };
                case "zalrevo:db:integrityCheck":
                {
                    var lines = await Task.Run(() => _dbService.CheckLocalStoreIntegrity());
                    return new { ok = lines.Count == 1 && lines[0] == "ok", result = lines };
                }
                case "zalrevo:sync:status":
                    return new
                    {
                        enabled = _dbService.Config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_dbService.Config.AwsLambdaUrl),
                        status = _dbService.LastAwsSyncStatus,
                        lastSyncTime = _dbService.LastAwsSyncTime
                    };

                // ── Printing ────────────────────────────────────────────────────────
                case "zalrevo:print:list":
                    return await Task.Run(() => ListInstalledPrinters());
                case "zalrevo:print:probe":
                {
                    // As the print manager's /api/probe: an address is probed over TCP, a name is
                    // resolved to an installed printer.
                    var address = BridgeStr(p, "address") ?? "";
                    if (TryParsePrinterEndpoint(address, out var ip, out var port))
                    {
                        var online = await Task.Run(() => TormeVo.RawSpoolerEngine.ProbeNetworkPrinter(ip, port, 1800));
                        return new { ok = online, online, address = ip, port };
                    }
                    var printer = await Task.Run(() => TormeVo.RawSpoolerEngine.ResolveTargetPrinter(address, false));
                    return new { ok = printer != null, online = printer != null && printer.IsOnline, name = printer?.Name ?? address, portName = printer?.PortName ?? "" };
                }
                case "zalrevo:print:job":
                {
                    // The fields of the print manager's /api/print request.
                    var printer = BridgeStr(p, "printer") ?? "";
                    var ip = BridgeStr(p, "ip") ?? BridgeStr(p, "address");
                    var port = BridgeInt(p, "port", 9100);
                    if (!string.IsNullOrWhiteSpace(ip) && TryParsePrinterEndpoint(ip, out var parsedIp, out var parsedPort))
                    {
                        ip = parsedIp;
                        if (parsedPort != 9100) port = parsedPort;
                    }
                    else if (string.IsNullOrWhiteSpace(ip) && TryParsePrinterEndpoint(printer, out parsedIp, out parsedPort))
                    {
                        ip = parsedIp;
                        port = parsedPort;
                    }
                    byte[]? raw = null;
                    try { var b64 = BridgeStr(p, "escpos"); if (!string.IsNullOrWhiteSpace(b64)) raw = Convert.FromBase64String(b64); } catch { }
                    var html = BridgeStr(p, "html");
                    var text = BridgeStr(p, "text");
                    var copies = BridgeInt(p, "copies", 1);
                    var rollWidth = BridgeInt(p, "rollWidth", 80);
                    if (BridgeInt(p, "width", 0) is > 0 and <= 34) rollWidth = 58;
                    var forceDriver = BridgeBool(p, "forceDriver");
                    var paperSize = BridgeStr(p, "paperSize") ?? "";
                    var speedMode = BridgeStr(p, "printSpeedMode") ?? "fast_raster";
                    var rawJob = p.GetRawText();
                    _printOrderChannel.Writer.TryWrite(() => ExecutePrintJobInBackgroundAsync(printer, ip, port, raw, raw != null, !string.IsNullOrWhiteSpace(html),
                        html, text, copies, rollWidth, forceDriver, paperSize, rawJob, speedMode));
                    return new { ok = true, queued = true };
                }
                case "zalrevo:print:kickDrawer":
                {
                    var printer = BridgeStr(p, "printer") ?? "";
                    var ok = await TryForwardToPrintManagerAsync("/api/kick-drawer", JsonSerializer.Serialize(new { printer }))
                        || await Task.Run(() => PrinterService.SendBytesToPrinter(printer, TormeVo.RawSpoolerEngine.GetCashDrawerKickBytes()));
                    return new { ok };
                }

                // ── Weighing scale ──────────────────────────────────────────────────
                case "zalrevo:scale:listPorts":
                    return ScaleService.GetAvailablePorts();
                case "zalrevo:scale:detect":
                {
                    var port = BridgeStr(p, "port") ?? _scaleService.CurrentPort;
                    return await Task.Run(() => _scaleService.AutoDetectAsync(port));
                }
                case "zalrevo:scale:connect":
                    await Task.Run(() => _scaleService.Connect(BridgeStr(p, "port"), BridgeInt(p, "baudRate", 9600), BridgeInt(p, "dataBits", 8),
                        BridgeStr(p, "parity") ?? "none", BridgeInt(p, "stopBits", 1), BridgeStr(p, "protocol") ?? "generic"));
                    return ScaleStatus();
                case "zalrevo:scale:disconnect":
                    _scaleService.Disconnect();
                    ShowScaleOffStatus();
                    return ScaleStatus();
                case "zalrevo:scale:zero":
                    return new { ok = await Task.Run(() => _scaleService.Zero()) };
                case "zalrevo:scale:tare":
                    return new { ok = await Task.Run(() => _scaleService.Tare()) };
                case "zalrevo:scale:status":
                    return ScaleStatus();

                // ── ZATCA e-invoicing ───────────────────────────────────────────────
                case "zalrevo:zatca:status":
                    return await Task.Run(() => _zatcaService.GetStatus());
                case "zalrevo:zatca:save":
                    return await Task.Run(() => _zatcaService.Save(p));
                case "zalrevo:zatca:generate":
                    return await Task.Run(() => _zatcaService.Generate(p));
                case "zalrevo:zatca:getCsr":
                    return await Task.Run(() => _zatcaService.GetCsr());
                case "zalrevo:zatca:onboard":
                    return await Task.Run(() => _zatcaService.OnboardAsync(p));
                case "zalrevo:zatca:exchangeProduction":
                    return await Task.Run(() => _zatcaService.ExchangeProductionAsync(p));
                case "zalrevo:zatca:submitInvoice":
                    return await Task.Run(() => _zatcaService.SubmitInvoiceAsync(p));

                // ── Files ───────────────────────────────────────────────────────────
                case "zalrevo:file:open":
                {
                    var ofd = new Microsoft.Win32.OpenFileDialog { Title = BridgeStr(p, "title") ?? "", Filter = BuildDialogFilter(p), FileName = BridgeStr(p, "defaultName") ?? BridgeStr(p, "defaultPath") ?? "" };
                    if (ofd.ShowDialog(this) != true) return new { canceled = true };
                    var content = await File.ReadAllTextAsync(ofd.FileName);
                    return new { canceled = false, path = ofd.FileName, name = Path.GetFileName(ofd.FileName), content };
                }
                case "zalrevo:file:save":
                {
                    var sfd = new Microsoft.Win32.SaveFileDialog { Title = BridgeStr(p, "title") ?? "", Filter = BuildDialogFilter(p), FileName = BridgeStr(p, "defaultName") ?? BridgeStr(p, "defaultPath") ?? "" };
                    if (sfd.ShowDialog(this) != true) return new { canceled = true };
                    await File.WriteAllTextAsync(sfd.FileName, BridgeStr(p, "content") ?? "");
                    return new { canceled = false, path = sfd.FileName, name = Path.GetFileName(sfd.FileName) };
                }

                // ── Customer display ────────────────────────────────────────────────
                case "zalrevo:customerDisplay:getConfig":
                    return LoadCustomerDisplayConfig();
                case "zalrevo:customerDisplay:saveConfig":
                    SaveCustomerDisplayConfigRaw(p.GetRawText());
                    if (string.Equals(BridgeStr(p, "type"), "extended", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenSecondaryCustomerDisplayWindow(p);
                        ReplayCustomerDisplay();
                    }
                    else
                    {
                        CloseSecondaryCustomerDisplayWindow();
                    }
                    return new { ok = true };
                case "zalrevo:customerDisplay:getDisplays":
                    return ScreenHelper.GetScreens();
                case "zalrevo:customerDisplay:getPorts":
                    return CustomerDisplayService.GetAvailablePorts();
                case "zalrevo:customerDisplay:openWindow":
                    OpenSecondaryCustomerDisplayWindow(p);
                    return new { ok = _secondaryWindow != null };
                case "zalrevo:customerDisplay:closeWindow":
                    CloseSecondaryCustomerDisplayWindow();
                    return new { ok = true };
                case "zalrevo:customerDisplay:sendState":
                    _lastCustomerDisplayState = p.GetRawText();
                    _secondaryWebView?.CoreWebView2?.PostWebMessageAsJson(_lastCustomerDisplayState);
                    return new { ok = true };
                case "zalrevo:customerDisplay:writePole":
                {
                    var ok = await Task.Run(() => CustomerDisplayService.SendMessage(BridgeStr(p, "port") ?? "", BridgeInt(p, "baudRate", 9600),
                        BridgeStr(p, "line1") ?? "", BridgeStr(p, "line2") ?? "", BridgeStr(p, "protocol") ?? "escpos"));
                    return new { ok };
                }

                // ── Backups ─────────────────────────────────────────────────────────
                case "zalrevo:backup:list":
                    return new DirectoryInfo(_dbService.GetBackupDirectory()).GetFiles()
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Select(f => new { name = f.Name, path = f.FullName, size = f.Length, time = f.LastWriteTime })
                        .ToList();
                case "zalrevo:backup:now":
                {
                    var target = Path.Combine(_dbService.GetBackupDirectory(), $"fenrodex-backup-{DateTime.Now:yyyy-MM-dd_HHmmss}.json");
                    var (file, name, size) = await Task.Run(() => _dbService.CreateBackupFile(target));
                    return new { file, name, size };
                }
                case "zalrevo:backup:saveAs":
                    return CreateDbSnapshotBackupWithDialog();
                case "zalrevo:backup:import":
                {
                    var file = OpenImportFileDialog();
                    if (file == null) return new { canceled = true };
                    var count = await Task.Run(() => _dbService.RestoreBackupFile(file, replace: false));
                    UpdateTitleAndStatus();
                    return new { canceled = false, file, count };
                }
                case "zalrevo:backup:restore":
                {
                    var file = BridgeStr(p, "file");
                    if (string.IsNullOrWhiteSpace(file))
                    {
                        dynamic pick = OpenRestoreFileDialog();
                        if (pick.canceled) return pick;
                        file = pick.file;
                    }
                    // As the setup dialog's restore: local-only, so the 2-way cloud sync does not pull over the restored data.
                    _dbService.Config.AwsSyncEnabled = false;
                    _dbService.Config.Save();
                    var count = await Task.Run(() => _dbService.RestoreBackupFile(file, replace: true));
                    UpdateTitleAndStatus();
                    return new { canceled = false, file, count };
                }

                // ── Window ──────────────────────────────────────────────────────────
                case "zalrevo:window:close":
                    // Queued behind this call's reply, so the page still gets its answer.
                    _ = Dispatcher.InvokeAsync(Close);
                    return new { ok = true };
                case "zalrevo:window:toggleFullScreen":
                    _isFullScreen = !_isFullScreen;
                    if (_isFullScreen) _stateBeforeFullScreen = WindowState;
                    // A maximised window keeps its bounds when only the style changes, so it goes
                    // through Normal and is maximised again without its border.
                    WindowState = WindowState.Normal;
                    WindowStyle = _isFullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
                    WindowState = _isFullScreen ? WindowState.Maximized : _stateBeforeFullScreen;
                    StatusBarRow.Height = _isFullScreen ? new GridLength(0) : GridLength.Auto;
                    return _isFullScreen;
                case "zalrevo:window:isFullScreen":
                    return _isFullScreen;

                default:
                    throw BridgeError("unknown_channel", "Unknown bridge channel: " + channel);
            }
        }

        private object DbStatus() => new
        {
            engine = _dbService.ActiveEngine,
            primaryActive = _dbService.IsPrimaryDbActive,
            postgres = _dbService.IsPostgresActive,
            sqlServer = _dbService.IsSqlServerActive,
            lastSyncStatus = _dbService.LastAwsSyncStatus,
            lastSyncTime = _dbService.LastAwsSyncTime
        };

        /// <summary>
        /// A failed sync is an error, so the page keeps its offline store (it clears it only after
        /// the host succeeds).
        /// </summary>
        private static object SyncResult((bool success, int pushed, int pulled, string message) r)
        {
            if (!r.success) throw new InvalidOperationException(r.message);
            return new { r.success, r.pushed, r.pulled, r.message };
        }

        /// <summary>
        /// The same shape as the zalrevo:scale:status push.
        /// </summary>
        private object ScaleStatus()
        {
            bool connected = _scaleService.IsConnected;
            return new
            {
                connected,
                port = _scaleService.CurrentPort,
                baudRate = _scaleService.CurrentBaudRate,
                status = connected ? "Connected" : (_scaleService.KeepConnected ? "Reconnecting..." : "Disconnected"),
                weight = _scaleService.CurrentWeight,
                error = _scaleService.LastError
            };
        }

        /// <summary>
        /// The page names the store: "mssql" means SQL Server, and "aws" turns cloud sync on for
        /// the given endpoint over the local database.
        /// </summary>
        private static DbConfig ReadDbConfig(JsonElement p)
        {
            var cfg = JsonSerializer.Deserialize<DbConfig>(p.GetRawText(), JsonOpts)!;
            var store = BridgeStr(p, "store");
            if (store == "mssql") cfg.Engine = "SqlServer";
            if (store == "aws") cfg.AwsSyncEnabled = !string.IsNullOrWhiteSpace(cfg.AwsLambdaUrl);
            return cfg;
        }

        /// <summary>
        /// Sends the display config and the last order state to the display window's page: when it
        /// has loaded (messages posted before its script runs are lost) and when the config changes.
        /// </summary>
        private void ReplayCustomerDisplay()
        {
            var core = _secondaryWebView?.CoreWebView2;
            if (core == null) return;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(LoadCustomerDisplayConfig()));
            if (_lastCustomerDisplayState != null) core.PostWebMessageAsJson(_lastCustomerDisplayState);
        }

        /// <summary>
        /// The page's filters as [{name, extensions: ["json"]}] (or a ready dialog filter string).
        /// </summary>
        private static string BuildDialogFilter(JsonElement opts)
        {
            if (opts.ValueKind != JsonValueKind.Object || !opts.TryGetProperty("filters", out var filters)) return "All Files (*.*)|*.*";
            if (filters.ValueKind == JsonValueKind.String) return filters.GetString() ?? "";
            return string.Join("|", filters.EnumerateArray().Select(f =>
            {
                var patterns = string.Join(";", f.GetProperty("extensions").EnumerateArray().Select(x => "*." + x.GetString()));
                return $"{BridgeStr(f, "name")} ({patterns})|{patterns}";
            }));
        }

        /// <summary>
        /// "192.168.1.50" or "192.168.1.50:9101"; the port is 9100 when none is given.
        /// </summary>
        private static bool TryParsePrinterEndpoint(string input, out string ip, out int port)
        {
            ip = "";
            port = 9100;
            var match = Regex.Match((input ?? "").Trim(), @"^(\d{1,3}(?:\.\d{1,3}){3})(?::(\d{1,5}))?$");
            if (!match.Success) return false;
            ip = match.Groups[1].Value;
            if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var p) && p > 0 && p <= 65535) port = p;
            return true;
        }

        private static Exception BridgeError(string code, string message)
        {
            var ex = new InvalidOperationException(message);
            ex.Data["code"] = code;
            return ex;
        }

        private static string? BridgeStr(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static int BridgeInt(JsonElement el, string name, int fallback)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return fallback;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n) ? n : fallback;
        }

        private static bool BridgeBool(JsonElement el, string name) =>
            el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v)
            && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));
    }
}
