/*
 * Hosts the web till in a WebView2 and builds the desktop side around it: a code-built layout with
 * a status bar, scale readings pushed into the page as JSON messages, a one-second clock, and a
 * print manager daemon that is registered for auto-start and relaunched when needed. The
 * constructor builds the layout first, starts the print-order consumer and the daemon check in the
 * background, creates the services, then subscribes to scale events and starts WebView2 setup. All
 * three WebView2 controls share one environment and profile folder, both created in
 * InitializeWebView. PrintHtmlAsync prints silently on the UI thread, holds _usbPrintLock for the
 * whole job, sizes thermal pages from the rendered height and returns false on any failure.
 * TryForwardToPrintManagerAsync posts jobs to the local daemon and makes one relaunch-and-retry.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using KsaRestaurantPos.Wpf.Services.Database;
using KsaRestaurantPos.Wpf.Services.Hardware;
using KsaRestaurantPos.Wpf.Services.License;
using KsaRestaurantPos.Wpf.Services.Update;
using KsaRestaurantPos.Wpf.Services.Zatca;

namespace KsaRestaurantPos.Wpf;

public partial class MainWindow : Window
{
    private readonly DatabaseService _dbService;
    private readonly PrinterService _printerService;
    private readonly ScaleService _scaleService;
    private readonly LicenseService _licenseService;
    private readonly UpdateService _updateService;
    private readonly ZatcaService _zatcaService;
    /// <summary>
    /// Ticks on the UI thread, so the Tick handler can write txtClock directly without marshaling.
    /// </summary>
    private readonly DispatcherTimer _clockTimer;

    private bool _isDevMode = false;
    private dynamic? _currentSession;
    private Window? _secondaryWindow;
    private WebView2? _secondaryWebView;
    private string? _lastCustomerDisplayState;

    // ── Layout ───────────────────────────────────────────────────────────────
    internal RowDefinition StatusBarRow = null!;
    /// <summary>
    /// Main till view; it is added after the two silent print views in the same grid row, so it is
    /// drawn over them.
    /// </summary>
    internal WebView2 PosWebView = null!;
    /// <summary>
    /// Render target for PrintHtmlAsync; every use is guarded by _usbPrintLock, because navigating
    /// it replaces whatever page another job had loaded.
    /// </summary>
    internal WebView2 SilentPrintWebView = null!;
    /// <summary>
    /// Loads a blank white page once its core is ready in InitializeWebView.
    /// </summary>
    internal WebView2 SilentNetworkPrintWebView = null!;
    internal Grid DevFormsGrid = null!;
    internal Border StatusBarBorder = null!;
    internal TextBlock txtAppModeTag = null!;
    internal TextBlock txtActiveBranch = null!;
    internal TextBlock txtActiveUser = null!;
    internal TextBlock txtNextInvoice = null!;
    internal TextBlock txtScaleWeight = null!;
    internal TextBlock txtLicenseStatus = null!;
    internal Button btnDbConfig = null!;
    internal Button btnToggleDev = null!;
    internal TextBlock txtClock = null!;

    public MainWindow()
    {
        // Must run first, because every status TextBlock and WebView2 field used below is created
        // there, and the constructor writes to several of them straight away.
        InitializeComponent();

        // Make sure the Print Manager daemon is registered and running.
        // Fire-and-forget; never blocks startup.
        _ = Task.Run(EnsurePrintManagerRunning);

        // ── Print-order serializer ───────────────────────────────────────────
        // Jobs posted to this FIFO queue run one at a time, in the order they
        // were requested.
        _ = Task.Run(async () =>
        {
            // ReadAllAsync yields jobs in write order and only ends when the channel's writer is
            // completed. Each job is awaited before the next one is read, which makes the queue
            // serial. _printOrderChannel is a field initializer, so it already exists when this
            // loop starts.
            await foreach (var job in _printOrderChannel.Reader.ReadAllAsync())
            {
                // ConfigureAwait(false) keeps the loop on pool threads, so a job that needs the UI
                // must marshal itself.
                try { await job().ConfigureAwait(false); }
                catch { /* swallow: a single bad job must not stop the queue */ }
            }
        });

        _dbService = new DatabaseService();
        _printerService = new PrinterService();
        _scaleService = new ScaleService();
        _licenseService = new LicenseService();
        _updateService = new UpdateService();
        _zatcaService = new ZatcaService(_dbService);

        // Not awaited; the task runs on its own and nothing here observes a fault it raises.
        _ = _dbService.EnsureCompanyDetailsFromLicense();

        // Initialize normalized MVVM DataContext
        DataContext = new ViewModels.MainViewModel();

        // Enforce standard branding and app mode label
        var modeLabel = _licenseService.GetModeDisplayLabel();
        var productTitle = $"FenroDex {modeLabel}";
        Title = productTitle;
        if (txtAppModeTag != null)
        {
            txtAppModeTag.Text = productTitle;
        }

        // Initialize localized status readouts
        txtNextInvoice.Text = "MAIN/SAL/...";
        txtActiveUser.Text = "Please Sign In";
        txtScaleWeight.Text = $"⚖ {_scaleService.CurrentWeight:F3} kg (COM3)";
        txtClock.Text = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");

        UpdateTitleAndStatus();

        Loaded += (s, e) =>
        {
            // Setup opens when no saved configuration exists or when the service reports the
            // primary database as inactive.
            if (!DbConfig.ConfigExists() || _dbService.IsPrimaryDbActive == false)
            {
                OpenDatabaseSetup();
            }

            // Auto-launch dual-screen customer display on secondary monitor
            _ = AutoLaunchCustomerDisplayAsync();

            // If the cashier plugs in / swaps monitors mid-shift, re-evaluate
            // whether a second display now warrants the customer window.
            try { SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged; } catch { }
        };
        // SystemEvents is static and would keep this window reachable through the handler, so the
        // subscription made in Loaded is removed when the window closes.
        Closed += (s, e) =>
        {
            try { SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; } catch { }
        };

        // Register scale event listeners
        _scaleService.ReadingChanged += (sender, reading) =>
        {
            // Invoke runs the update on the dispatcher thread, which both the TextBlock and
            // CoreWebView2 require, and blocks the raising thread until the update finishes.
            Dispatcher.Invoke(() =>
            {
                double w = reading.Weight;
                txtScaleWeight.Text = $"⚖ {w:F3} kg ({_scaleService.CurrentPort})";

                // Send real-time weight reading to WebView2 React engine
                if (PosWebView.CoreWebView2 != null)
                {
                    // Readings within 0.0001 kg of zero count as zero, and Zero outranks Stable
                    // and Motion. For example, 0.00005 with IsStable true reports Zero, 0.25
                    // stable reports Stable, and 0.25 unstable reports Motion.
                    bool isZero = Math.Abs(w) <= 0.0001;
                    var scaleMessage = new
                    {
                        type = "zalrevo:scale:data",
                        data = new
                        {
                            weight = w,
                            unit = "KG",
                            isStable = reading.IsStable,
                            isZero = isZero,
                            status = isZero ? "Zero" : (reading.IsStable ? "Stable" : "Motion"),
                            raw = reading.Raw
                        }
                    };
                    // The anonymous object serializes with its property names as written, so the
                    // page receives exactly the type/data shape built above.
                    var scaleJson = JsonSerializer.Serialize(scaleMessage);
                    // The null check above skips posting until the core exists, because
                    // InitializeWebView finishes asynchronously after the constructor returns and
                    // readings can arrive first.
                    PosWebView.CoreWebView2.PostWebMessageAsJson(scaleJson);
                }
            });
        };

        _scaleService.StatusChanged += (sender, connected) =>
        {
            Dispatcher.Invoke(() =>
            {
                // Three readouts: live weight when connected, Reconnecting when disconnected with
                // KeepConnected set, and Off otherwise. The status field sent below follows the
                // same three-way choice.
                txtScaleWeight.Text = connected
                    ? $"⚖ {_scaleService.CurrentWeight:F3} kg ({_scaleService.CurrentPort})"
                    : (_scaleService.KeepConnected
                        ? $"⚖ Reconnecting ({_scaleService.CurrentPort})..."
                        : $"⚖ Off ({_scaleService.CurrentPort})");

                // Send scale status update to WebView2 React engine
                if (PosWebView.CoreWebView2 != null)
                {
                    var statusMessage = new
                    {
                        type = "zalrevo:scale:status",
                        data = new
                        {
                            connected = connected,
                            port = _scaleService.CurrentPort,
                            baudRate = _scaleService.CurrentBaudRate,
                            status = connected ? "Connected" : (_scaleService.KeepConnected ? "Reconnecting..." : "Disconnected"),
                            weight = _scaleService.CurrentWeight,
                            error = _scaleService.LastError
                        }
                    };
                    var statusJson = JsonSerializer.Serialize(statusMessage);
                    PosWebView.CoreWebView2.PostWebMessageAsJson(statusJson);
                }
            });
        };

        // Setup clock tick
        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clockTimer.Tick += (s, e) =>
        {
            txtClock.Text = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
        };
        _clockTimer.Start();

        // Not awaited (async void), so WebView2 setup continues after the constructor returns; its
        // own catch reports failures in a message box.
        InitializeWebView();
    }

    /// <summary>
    /// Builds the visual tree in code. A star-height content row holds, in paint order, the two
    /// silent print views, the till view and the collapsed dev grid, and sits over an auto-height
    /// status row. Later children paint over earlier ones. In the status bar, the clock is docked
    /// right first, so it sits rightmost, with Dev and then Database to its left.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        StatusBarRow = new RowDefinition { Height = GridLength.Auto };
        root.RowDefinitions.Add(StatusBarRow);

        // Helpers used for silent printing; kept behind the POS view and hidden with it.
        SilentPrintWebView = new WebView2
        {
            Width = 400,
            Height = 600,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        Grid.SetRow(SilentPrintWebView, 0);
        root.Children.Add(SilentPrintWebView);

        SilentNetworkPrintWebView = new WebView2
        {
            Width = 400,
            Height = 600,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        Grid.SetRow(SilentNetworkPrintWebView, 0);
        root.Children.Add(SilentNetworkPrintWebView);

        PosWebView = new WebView2();
        Grid.SetRow(PosWebView, 0);
        root.Children.Add(PosWebView);

        DevFormsGrid = new Grid { Visibility = Visibility.Collapsed };
        Grid.SetRow(DevFormsGrid, 0);
        root.Children.Add(DevFormsGrid);

        // The back-office screens: one navigation button per MainViewModel destination above the
        // current screen, which the App's DataTemplates turn into its view.
        DevFormsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DevFormsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var devNav = new WrapPanel();
        foreach (var destination in new[] { "pos", "kds", "purchase", "expenses", "vouchers", "designer", "report", "settings" })
        {
            var navButton = new Button { Content = destination, CommandParameter = destination, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            navButton.SetBinding(Button.CommandProperty, new System.Windows.Data.Binding("NavigateCommand"));
            devNav.Children.Add(navButton);
        }
        DevFormsGrid.Children.Add(devNav);
        var devContent = new ContentControl();
        devContent.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("CurrentViewModel"));
        Grid.SetRow(devContent, 1);
        DevFormsGrid.Children.Add(devContent);

        StatusBarBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)),
            Padding = new Thickness(8, 4, 8, 4)
        };
        Grid.SetRow(StatusBarBorder, 1);
        root.Children.Add(StatusBarBorder);

        var statusPanel = new DockPanel { LastChildFill = false };
        StatusBarBorder.Child = statusPanel;

        txtAppModeTag = CreateStatusText();
        txtActiveBranch = CreateStatusText();
        txtActiveUser = CreateStatusText();
        txtNextInvoice = CreateStatusText();
        txtScaleWeight = CreateStatusText();
        txtLicenseStatus = CreateStatusText();
        foreach (var text in new[] { txtAppModeTag, txtActiveBranch, txtActiveUser, txtNextInvoice, txtScaleWeight, txtLicenseStatus })
        {
            DockPanel.SetDock(text, Dock.Left);
            statusPanel.Children.Add(text);
        }

        txtClock = CreateStatusText();
        DockPanel.SetDock(txtClock, Dock.Right);
        statusPanel.Children.Add(txtClock);

        btnToggleDev = new Button { Content = "Dev", Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(8, 2, 8, 2) };
        btnToggleDev.Click += BtnToggleDevForms_Click;
        DockPanel.SetDock(btnToggleDev, Dock.Right);
        statusPanel.Children.Add(btnToggleDev);

        btnDbConfig = new Button { Content = "Database", Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(8, 2, 8, 2) };
        btnDbConfig.Click += BtnDbConfig_Click;
        DockPanel.SetDock(btnDbConfig, Dock.Right);
        statusPanel.Children.Add(btnDbConfig);

        Content = root;
    }

    /// <summary>
    /// Shared look for status bar texts; the 16-unit right margin spaces the left-docked readouts
    /// apart.
    /// </summary>
    private static TextBlock CreateStatusText()
    {
        return new TextBlock
        {
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Print Manager Guarantee
    //
    // EnsurePrintManagerRunning():
    //   1. registers FenroDexPrintManager in HKCU\...\Run (auto-start with
    //      Windows for this user); then
    //   2. launches TormeVo.exe --background if it is not already
    //      running (Process.GetProcessesByName("TormeVo") is the
    //      single-instance guard, so a second launch is a no-op).
    //
    // Idempotent and swallows every exception: it can never delay or crash
    // startup.
    // ─────────────────────────────────────────────────────────────────────────
    private static void EnsurePrintManagerRunning()
    {
        try
        {
            var pmPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TormeVo.exe");
            // Without the executable beside the app there is nothing to register or start, so the
            // method returns without doing anything.
            if (!File.Exists(pmPath)) return;

            // 1) Register HKCU Run key directly so the Print Manager keeps running
            //    even if FenroDex restarts (user-space, no elevation required).
            try
            {
                using var runKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
                // The path is quoted so that a folder containing spaces still parses as one
                // program path followed by --background. An existing value of the same name is
                // overwritten on every call.
                runKey?.SetValue("FenroDexPrintManager", "\"" + pmPath + "\" --background");
            }
            catch { }

            // 2) Launch --background only if not already running (single instance).
            if (Process.GetProcessesByName("TormeVo").Length == 0)
            {
                // UseShellExecute false together with CreateNoWindow starts the daemon without a
                // console window, in the app folder.
                Process.Start(new ProcessStartInfo
                {
                    FileName = pmPath,
                    Arguments = "--background",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
        }
        catch (Exception ex)
        {
            // Best-effort guarantee - never let daemon boot issues block the POS UI.
            System.Diagnostics.Debug.WriteLine($"[EnsurePrintManagerRunning] {ex.Message}");
        }
    }

    // Forward a print job to the FenroDex Print Manager daemon at
    // http://127.0.0.1:9101. Returns true if the daemon accepted the job.
    // Process-wide HttpClient (_printDaemonHttp, declared with its 5 s timeout in
    // MainWindow.BridgeHelpers.cs) so every print forward reuses ONE connection to the
    // Print Manager daemon instead of allocating + finalizing a fresh TCP socket
    // per receipt (which stacked up under burst printing).

    // Forward a print job to the daemon. Self-heals: if the daemon was closed
    // (manual kill, Task Manager, crash), relaunch it via EnsurePrintManagerRunning()
    // and retry.
    private static async Task<bool> TryForwardToPrintManagerAsync(string endpoint, string jsonBody)
    {
        // At most two POST attempts. Example: the first POST throws because the port is closed,
        // the daemon is relaunched, 350 ms pass, and the second POST returns 200, giving true. A
        // non-success status on both tries returns false without any relaunch.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                using var resp = await _printDaemonHttp
                    .PostAsync($"http://127.0.0.1:9101{endpoint}", content)
                    .ConfigureAwait(false);
                if (resp.IsSuccessStatusCode) return true;

                // Non-success status: the daemon responded, so do not relaunch —
                // just try once more.
            }
            catch
            {
                // Daemon unreachable (closed / restarting). Ensure it is running,
                // give it a moment to bind the port, then retry once.
                if (attempt == 0)
                {
                    // Runs synchronously on this thread, including the process lookup and the
                    // start.
                    EnsurePrintManagerRunning();
                    await Task.Delay(350).ConfigureAwait(false);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// async void, so callers cannot await it; every exception inside is caught and shown to the
    /// user rather than reaching the dispatcher.
    /// </summary>
    private async void InitializeWebView()
    {
        try
        {
            var profileDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenroDexRestaurant", "WebView2Profile");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(profileDir);

            // Created once and passed to all three views, so they share the profile folder and the
            // same browser arguments.
            var env = await EnsureWebView2EnvironmentAsync(profileDir);
            await PosWebView.EnsureCoreWebView2Async(env);
            // The print views are initialized after the till view, and a failure in any of them
            // jumps to the catch, leaving the later steps undone.
            if (SilentPrintWebView != null)
            {
                await SilentPrintWebView.EnsureCoreWebView2Async(env);
            }
            if (SilentNetworkPrintWebView != null)
            {
                await SilentNetworkPrintWebView.EnsureCoreWebView2Async(env);
                SilentNetworkPrintWebView.NavigateToString("<html><body style='margin:0;background:#fff'></body></html>");
            }

            // Web messaging must be enabled for the scale handlers' PostWebMessageAsJson and for
            // WebMessageReceived.
            PosWebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            PosWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            PosWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // Resolve the web bundle: packaged dist, local dev tree, or app folder.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var distDir = Path.Combine(baseDir, "dist");
            var devSrcDir = @"C:\Users\developer\development\FenroDexLocalAG\src";
            string startUrl;
            string rootDir;
            // The first match wins: a dist folder with index.html, then the development source
            // tree with renderer/index.html, then index.html in the app folder. When none is
            // found, dist is still mapped, so navigation points at a folder without the page.
            if (Directory.Exists(distDir) && File.Exists(Path.Combine(distDir, "index.html")))
            {
                rootDir = distDir;
                startUrl = "https://fenrodex.pos/index.html#pos";
            }
            else if (Directory.Exists(devSrcDir) && File.Exists(Path.Combine(devSrcDir, "renderer", "index.html")))
            {
                rootDir = devSrcDir;
                startUrl = "https://fenrodex.pos/renderer/index.html#pos";
            }
            else if (File.Exists(Path.Combine(baseDir, "index.html")))
            {
                rootDir = baseDir;
                startUrl = "https://fenrodex.pos/index.html#pos";
            }
            else
            {
                rootDir = distDir;
                startUrl = "https://fenrodex.pos/index.html#pos";
            }

            // Maps the virtual host to the chosen folder, so the bundle loads over https URLs from
            // local files; the mapping must be in place before Navigate.
            PosWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "fenrodex.pos", rootDir, CoreWebView2HostResourceAccessKind.Allow);

            var bridgeScript = GetZalrevoBridgeScript();
            // Registered before the first Navigate, so the script runs in the initial document and
            // in every later one, ahead of the page's own scripts.
            await PosWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);
            // Attached before navigation, so no message sent during the first page load is missed.
            PosWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            PosWebView.CoreWebView2.Navigate(startUrl);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error initializing FenroDex WebView2: " + ex.Message, "POS Initialization",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task<CoreWebView2Environment> EnsureWebView2EnvironmentAsync(string profileDir)
    {
        // These Chromium switches stop background and occluded pages from being throttled, which
        // keeps page timers running while the window is hidden or covered.
        var envOpts = new CoreWebView2EnvironmentOptions(
            "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
        try
        {
            return await CoreWebView2Environment.CreateAsync(null, profileDir, envOpts);
        }
        catch (Exception)
        {
            // Runtime missing: install it, then try once more.
            if (await TryInstallWebView2RuntimeAsync())
            {
                // Second and last attempt; if it throws, that exception propagates instead of the
                // first one.
                return await CoreWebView2Environment.CreateAsync(null, profileDir, envOpts);
            }
            // Rethrows the original creation error when installation did not succeed.
            throw;
        }
    }

    private async Task<bool> TryInstallWebView2RuntimeAsync()
    {
        try
        {
            var bundledInstaller = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "redist", "MicrosoftEdgeWebview2Setup.exe");
            var tempInstaller = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            var installerPath = "";

            // A bundled installer is preferred; otherwise the public bootstrapper is downloaded to
            // the temp folder, overwriting any earlier copy.
            if (File.Exists(bundledInstaller))
            {
                installerPath = bundledInstaller;
            }
            else
            {
                var bootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
                // A separate client with a two-minute limit, disposed after the download.
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                using var stream = await client.GetStreamAsync(bootstrapperUrl);
                using (var fs = new FileStream(tempInstaller, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await stream.CopyToAsync(fs);
                }
                installerPath = tempInstaller;
            }

            if (File.Exists(installerPath))
            {
                var psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/silent /install",
                    UseShellExecute = true
                };
                // UseShellExecute true lets Windows honour the installer's elevation request.
                // Process.Start can return null, which falls through to false.
                var proc = Process.Start(psi);
                if (proc != null)
                {
                    await proc.WaitForExitAsync();
                    // Only exit code 0 counts as a successful install.
                    return proc.ExitCode == 0;
                }
            }
        }
        catch (Exception)
        {
        }
        // Any failure ends here with false, including a declined elevation prompt or a failed
        // download.
        return false;
    }

    /// <summary>
    /// Returns true only when PrintAsync reports Succeeded. It returns false when the print view
    /// has no core, when navigation fails or takes longer than five seconds, or when anything
    /// throws. rollWidthMm selects the thermal page width.
    /// </summary>
    private async Task<bool> PrintHtmlAsync(string printerName, string html, int rollWidthMm = 80)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters itself on the dispatcher, because WebView2 can only be driven from the UI
            // thread; Unwrap turns the inner task into the awaited result. The lock is taken only
            // inside that inner call.
            return await Dispatcher.InvokeAsync(() => PrintHtmlAsync(printerName, html, rollWidthMm)).Task.Unwrap();
        }

        // Held across navigation, measuring and printing. The finally below releases it on every
        // path past this line, early returns included.
        await _usbPrintLock.WaitAsync();
        try
        {
            if (SilentPrintWebView?.CoreWebView2 == null)
            {
                return false;
            }

            var tcs = new TaskCompletionSource<bool>();
            var source = html ?? "";

            // A full-sheet page, or one with no thermal marker, is thermal only on a printer whose
            // name looks thermal; any other page is thermal.
            bool isThermal = IsFullSheetHtml("", html)
                || (!source.Contains("sec-thermal", StringComparison.OrdinalIgnoreCase)
                && !source.Contains("kt-sheet", StringComparison.OrdinalIgnoreCase)
                && !source.Contains("zatca", StringComparison.OrdinalIgnoreCase)
                && !source.Contains("80mm", StringComparison.OrdinalIgnoreCase)
                && !source.Contains("58mm", StringComparison.OrdinalIgnoreCase))
                ? LooksLikeThermalPrinterName(printerName)
                : true;

            // Any width above 58 becomes 80 unless the HTML mentions 58mm: 80 gives 80, 72 gives
            // 80, 58 gives 58, and 80 with a 58mm class gives 58.
            int effWidthMm = rollWidthMm > 58 && !source.Contains("58mm", StringComparison.OrdinalIgnoreCase) ? 80 : 58;

            // The first rule hides scrollbars and lets the page grow to fit its content. For
            // thermal jobs, @page and the html/body width are also forced to the roll width with
            // zero margins.
            var injectedCss = "<style id=\"anti-scrollbar-css\">html, body { height: auto !important; max-height: none !important; overflow-x: hidden !important; overflow-y: visible !important; scrollbar-width: none !important; -ms-overflow-style: none !important; margin: 0 !important; } ::-webkit-scrollbar { display: none !important; width: 0 !important; height: 0 !important; }"
                + (isThermal
                    ? $" @page {{ size: {effWidthMm}mm auto !important; margin: 0 !important; }} html, body {{ width: {effWidthMm}mm !important; height: auto !important; max-height: none !important; margin: 0 auto !important; padding: 0 !important; }}"
                    : "")
                + "</style>";

            var page = source;
            // Inserted before every closing head tag, matched in any case, so it follows the
            // document's own head styles; pages without a head get it prepended.
            if (page.Contains("</head>", StringComparison.OrdinalIgnoreCase))
            {
                page = page.Replace("</head>", injectedCss + "</head>", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                page = injectedCss + page;
            }

            EventHandler<CoreWebView2NavigationCompletedEventArgs>? onNavigated = null;
            // One-shot handler that unsubscribes itself on the first completion; TrySetResult
            // ignores any later signal.
            onNavigated = (s, e) =>
            {
                SilentPrintWebView.NavigationCompleted -= onNavigated;
                tcs.TrySetResult(e.IsSuccess);
            };
            SilentPrintWebView.NavigationCompleted += onNavigated;
            SilentPrintWebView.NavigateToString(page);

            // Navigation is capped at five seconds. A timeout and a failed navigation both end the
            // job with false; on timeout the handler is still attached, so it is removed below.
            bool failed = await Task.WhenAny(tcs.Task, Task.Delay(5000)) != tcs.Task;
            if (!failed)
            {
                failed = !await tcs.Task;
            }
            if (failed)
            {
                SilentPrintWebView.NavigationCompleted -= onNavigated;
                return false;
            }

            // A 25 ms pause between navigation completing and the height script and print call.
            await Task.Delay(25);

            var printSettings = SilentPrintWebView.CoreWebView2.Environment.CreatePrintSettings();
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                printSettings.PrinterName = printerName;
            }
            printSettings.ShouldPrintHeaderAndFooter = false;
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.MarginTop = 0;
            printSettings.MarginBottom = 0;
            printSettings.MarginLeft = 0;
            printSettings.MarginRight = 0;

            if (isThermal)
            {
                try
                {
                    // Page size is in inches: 58 mm ÷ 25.4 ≈ 2.28 and 80 mm ÷ 25.4 ≈ 3.15.
                    printSettings.PageWidth = effWidthMm <= 58 ? 2.28 : 3.15;

                    // Measure the rendered content so the roll is cut right after it.
                    var heightResult = await SilentPrintWebView.ExecuteScriptAsync(@"(function() {
                            var doc = document.documentElement;
                            var body = document.body;
                            var sy = window.scrollY || window.pageYOffset || 0;
                            var h1 = doc ? Math.max(doc.scrollHeight, doc.offsetHeight) : 0;
                            var h2 = body ? Math.max(body.scrollHeight, body.offsetHeight, body.getBoundingClientRect().bottom + sy) : 0;
                            var h3 = 0;
                            var all = document.querySelectorAll('.sec-sheet, .sec-thermal, .sec-band, .sec-band > div, .kt-sheet, .thermal-wrap, table, body > *');
                            for (var i = 0; i < all.length; i++) {
                                var r = all[i].getBoundingClientRect();
                                if (r.bottom + sy > h3) h3 = r.bottom + sy;
                            }
                            return Math.ceil(Math.max(h1, h2, h3, 160));
                        })()");
                    // ExecuteScriptAsync returns the result as JSON, hence the quote trim. The
                    // script never returns less than 160, but heights of 80 px or less, or
                    // unparsable results, leave the default page height.
                    if (int.TryParse(heightResult?.Trim('"'), out var heightPx) && heightPx > 80)
                    {
                        // Converts CSS pixels at 96 per inch and adds 0.22 in of feed, with a
                        // minimum of 1.8 in and a maximum of 320 in. For example, 960 px gives
                        // 10.22 in, and 120 px gives 1.47, raised to 1.8 in.
                        double heightInches = Math.Max(1.8, heightPx / 96d + 0.22);
                        printSettings.PageHeight = Math.Min(320d, heightInches);
                    }
                }
                catch { }
            }

            return await SilentPrintWebView.CoreWebView2.PrintAsync(printSettings) == CoreWebView2PrintStatus.Succeeded;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _usbPrintLock.Release();
        }
    }

    /// <summary>
    /// Matches name fragments of PDF, XPS and fax-style virtual printers and of common office
    /// inkjet and laser lines; empty or whitespace names return false.
    /// </summary>
    private static bool IsVirtualOrDocumentPrinter(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return false;
        }
        var name = printerName.Trim().ToLowerInvariant();
        return name.Contains("pdf") || name.Contains("xps") || name.Contains("onenote") || name.Contains("fax")
            || name.Contains("anydesk") || name.Contains("laserjet") || name.Contains("deskjet") || name.Contains("officejet")
            || name.Contains("ecotank") || name.Contains("pixma") || name.Contains("brother hl") || name.Contains("brother mfc");
    }

    /// <summary>
    /// Case-insensitive substring test that runs after the document-printer exclusion, so the
    /// exclusion wins: a name containing both pdf and pos returns false. Empty names return false.
    /// The fragments are loose; for example, any name containing 80 matches.
    /// </summary>
    private static bool LooksLikeThermalPrinterName(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName) || IsVirtualOrDocumentPrinter(printerName))
        {
            return false;
        }
        var name = printerName.Trim().ToLowerInvariant();
        return name.Contains("pos") || name.Contains("80") || name.Contains("58") || name.Contains("thermal")
            || name.Contains("receipt") || name.Contains("xprinter") || name.Contains("xp-") || name.Contains("rongta")
            || name.Contains("rp") || name.Contains("tm-t") || name.Contains("tm-m") || name.Contains("epson")
            || name.Contains("bixolon") || name.Contains("star") || name.Contains("zywell") || name.Contains("hprt")
            || name.Contains("citizen") || name.Contains("gprinter") || name.Contains("sewoo") || name.Contains("black copper")
            || name.Contains("snbc") || name.Contains("sunmi") || name.Contains("imin") || name.Contains("zy")
            || name.Contains("zj") || name.Contains("ticket") || name.Contains("roll") || name.Contains("bill")
            || name.Contains("counter") || name.Contains("cashier") || name.Contains("tm-") || name.Contains("tsp")
            || name.Contains("ct-") || name.Contains("srp-") || name.Contains("q80");
    }

    private static bool IsFullSheetHtml(string paperSize, string html)
    {
        if (!string.IsNullOrWhiteSpace(paperSize))
        {
            var size = paperSize.Trim().ToLowerInvariant();
            if (size.Contains("a4") || size.Contains("a5") || size.Contains("letter"))
            {
                return true;
            }
        }
        if (!string.IsNullOrWhiteSpace(html))
        {
            if (html.Contains("size: A4", StringComparison.OrdinalIgnoreCase)
                || html.Contains("size:A4", StringComparison.OrdinalIgnoreCase)
                || html.Contains("size: A5", StringComparison.OrdinalIgnoreCase)
                || html.Contains("sec-a4", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Serializes silent HTML print jobs so that rapid print requests land on
    /// the printer one at a time, in the order they were requested.
    /// </summary>
    private readonly SemaphoreSlim _usbPrintLock = new(1, 1);

    /// <summary>
    /// Serializes renders on the shared <c>SilentNetworkPrintWebView</c>.
    /// </summary>
    private readonly SemaphoreSlim _netRenderLock = new(1, 1);

    /// <summary>
    /// Unbounded FIFO of print jobs. SingleReader matches the one consumer loop started in the
    /// constructor, and writers never wait because there is no capacity limit.
    /// </summary>
    private readonly Channel<Func<Task>> _printOrderChannel =
        Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
}
