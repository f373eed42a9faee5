/*
 * Builds the main window: a header with a status label, a button bar, a printer list and a log
 * console, plus a tray icon and menu that stay alive while the window is hidden. The constructor
 * wires buttons and tray items to handlers. Each handler takes the printer from the selected row,
 * or falls back to the spooler engine's choice, and calls RawSpoolerEngine, mostly off the UI
 * thread. StartEngine launches the local HTTP server and rasterizer. All log text, from any
 * thread, goes through AppendLogLine, which moves it to the UI thread. Closing the window hides it
 * to the tray until ExitDaemon sets the exit flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TormeVo;

public sealed class PrintManagerForm : Form
{
    private readonly bool _startHidden;
    /// <summary>
    /// Checked by SetVisibleCore. While false, the window stays hidden even when WinForms tries to
    /// show it. Only ShowMainWindow sets it back to true.
    /// </summary>
    private bool _allowShowWindow;
    /// <summary>
    /// Set only by ExitDaemon. While false, a user close merely hides the window.
    /// </summary>
    private bool _allowExit;

    private readonly WinFormsThermalRasterizer _rasterizer;
    private readonly LocalPrintHttpServer _httpServer;

    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private readonly Label _lblStatusPill;
    private readonly ListView _lvPrinters;
    private readonly TextBox _txtConsole;
    private readonly ComboBox _cmbRollWidth;

    public PrintManagerForm(bool startHidden)
    {
        _startHidden = startHidden;
        // A hidden start means the first Show issued by Application.Run is swallowed in
        // SetVisibleCore.
        _allowShowWindow = !startHidden;

        Text = "FenroDex Print Manager v1.2.3 — Instant USB & Network ESC/POS Engine";
        Size = new Size(840, 560);
        MinimumSize = new Size(760, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(248, 250, 252);
        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

        // The same icon instance is used for both the window and the tray.
        Icon appIcon = LoadAppIcon();
        Icon = appIcon;

        var topPanel = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = 58, BackColor = Color.FromArgb(15, 23, 42), Padding = new Padding(16, 10, 16, 10) };
        var lblTitle = new Label { Text = "⚡ FenroDex Print Manager", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold), AutoSize = true, Location = new Point(16, 8) };
        var lblSub = new Label { Text = "Non-WPF Direct USB Kernel & TCP 9100 Thermal Spooler Daemon (Zero 15s GDI Delay)", ForeColor = Color.FromArgb(148, 163, 184), Font = new Font("Segoe UI", 8.5f), AutoSize = true, UseMnemonic = false, Location = new Point(18, 33) };
        _lblStatusPill = new Label { Text = "● STARTING PORT 9101...", ForeColor = Color.FromArgb(74, 222, 128), BackColor = Color.FromArgb(30, 41, 59), Font = new Font("Consolas", 9.5f, FontStyle.Bold), AutoSize = true, Padding = new Padding(10, 5, 10, 5), Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(565, 15) };
        topPanel.Controls.Add(lblTitle);
        topPanel.Controls.Add(lblSub);
        topPanel.Controls.Add(_lblStatusPill);

        var actionPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(241, 245, 249), Padding = new Padding(12, 8, 12, 8) };
        var btnTestPrint = CreateButton("⚡ Instant Test Print", Color.FromArgb(234, 88, 12), Color.White, 158);
        btnTestPrint.Location = new Point(12, 8);
        // The async lambda keeps the click handler from blocking while the print runs on a worker
        // thread.
        btnTestPrint.Click += async (_, _) => await RunTestPrintAsync();

        var btnDrawer = CreateButton("🗄 Kick Drawer", Color.FromArgb(30, 64, 175), Color.White, 125);
        btnDrawer.Location = new Point(178, 8);
        btnDrawer.Click += (_, _) => KickSelectedDrawer();

        var btnPurge = CreateButton("🧹 Clear Stuck Queue", Color.FromArgb(71, 85, 105), Color.White, 152);
        btnPurge.Location = new Point(311, 8);
        btnPurge.Click += (_, _) => PurgeSelectedPrinter();

        var btnRefresh = CreateButton("🔄 Refresh Printers", Color.FromArgb(15, 118, 110), Color.White, 145);
        btnRefresh.Location = new Point(471, 8);
        btnRefresh.Click += (_, _) => RefreshPrintersList(forceRescan: true);

        var lblRoll = new Label { Text = "Roll:", AutoSize = true, Location = new Point(630, 14), ForeColor = Color.FromArgb(51, 65, 85) };
        _cmbRollWidth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95, Location = new Point(668, 10) };
        _cmbRollWidth.Items.AddRange(new object[] { "80mm (576d)", "58mm (384d)" });
        // Index 0 (576 dots) is the default. RunTestPrintAsync maps index 1 to 384 dots and any
        // other index to 576.
        _cmbRollWidth.SelectedIndex = 0;

        actionPanel.Controls.AddRange(new Control[] { btnTestPrint, btnDrawer, btnPurge, btnRefresh, lblRoll, _cmbRollWidth });

        var splitContainer = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 215, BackColor = Color.FromArgb(226, 232, 240), SplitterWidth = 5 };

        _lvPrinters = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, HideSelection = false, BackColor = Color.White, BorderStyle = BorderStyle.None };
        _lvPrinters.Columns.Add("Printer Queue Name", 240);
        _lvPrinters.Columns.Add("Port", 125);
        _lvPrinters.Columns.Add("Driver", 210);
        _lvPrinters.Columns.Add("Status", 95);
        _lvPrinters.Columns.Add("Engine Route", 135);
        splitContainer.Panel1.Controls.Add(_lvPrinters);

        _txtConsole = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(15, 23, 42),
            ForeColor = Color.FromArgb(226, 232, 240),
            Font = new Font("Consolas", 9.5f),
            BorderStyle = BorderStyle.None,
            WordWrap = false
        };
        splitContainer.Panel2.Controls.Add(_txtConsole);

        // WinForms docks the last-added control first. Adding the Fill container before the two
        // Top panels lets the header take the very top, the button bar sit below it, and the split
        // fill the rest.
        Controls.Add(splitContainer);
        Controls.Add(actionPanel);
        Controls.Add(topPanel);

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Open FenroDex Print Manager", null, (_, _) => ShowMainWindow());
        _trayMenu.Items.Add("Instant Test Print (Default Thermal)", null, async (_, _) => await RunTestPrintAsync());
        _trayMenu.Items.Add("Refresh Printers", null, (_, _) => RefreshPrintersList(forceRescan: true));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Exit Print Manager", null, (_, _) => ExitDaemon());

        _trayIcon = new NotifyIcon
        {
            Icon = appIcon,
            Text = "FenroDex Print Manager (127.0.0.1:9101)",
            ContextMenuStrip = _trayMenu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();

        _rasterizer = new WinFormsThermalRasterizer();
        _httpServer = new LocalPrintHttpServer(_rasterizer, LocalPrintHttpServer.DefaultPort);
        _httpServer.OnLog += AppendLogLine;
        // The server may raise this on its own thread, so the exit is marshalled to the UI thread
        // before closing the form.
        _httpServer.OnShutdownRequested += () =>
        {
            if (InvokeRequired) BeginInvoke(new Action(ExitDaemon));
            else ExitDaemon();
        };

        // This runs inside the constructor, so the server is bound and the list filled before any
        // window can appear.
        StartEngine();
    }

    protected override void SetVisibleCore(bool value)
    {
        // While showing is not allowed, every visibility request is turned into a hide.
        if (!_allowShowWindow)
        {
            // A handle must exist even though the window is never shown. InvokeRequired and
            // BeginInvoke, used by AppendLogLine and the show-signal watcher in Main, depend on
            // it.
            if (!IsHandleCreated)
                CreateHandle();

            base.SetVisibleCore(false);
            return;
        }

        base.SetVisibleCore(value);
    }

    private void StartEngine()
    {
        // The handle is made before any worker can log, so that AppendLogLine's InvokeRequired
        // moves every line to this thread even before the window is shown.
        if (!IsHandleCreated)
            CreateHandle();

        AppendLogLine($"[{DateTime.Now:HH:mm:ss}] Starting FenroDex Print Manager v1.2.3 (Non-WPF WinForms + Direct USB Kernel)...");
        // Any start failure is shown as a busy port and logged. The app keeps running, so the tray
        // and printer tools still work without the server.
        try
        {
            _httpServer.Start();
            _lblStatusPill.Text = "● ONLINE • 127.0.0.1:9101";
            _lblStatusPill.ForeColor = Color.FromArgb(74, 222, 128);
        }
        catch (Exception ex)
        {
            _lblStatusPill.Text = "● PORT 9101 BUSY";
            _lblStatusPill.ForeColor = Color.FromArgb(248, 113, 113);
            AppendLogLine($"[{DateTime.Now:HH:mm:ss}] ERROR binding 127.0.0.1:9101: {ex.Message}");
        }

        // Fire-and-forget warm-up. Its log line reaches the console through AppendLogLine's
        // marshalling, and IsReady reports whether the warm-up succeeded.
        _ = Task.Run(async () =>
        {
            await _rasterizer.InitializeAsync();
            AppendLogLine($"[{DateTime.Now:HH:mm:ss}] Pre-warmed dual HTML->ESC/POS raster engines ready={_rasterizer.IsReady}.");
        });

        RefreshPrintersList(forceRescan: true);
    }

    public void ShowMainWindow()
    {
        // This must be set before Show, or SetVisibleCore would suppress it.
        _allowShowWindow = true;
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        BringToFront();
        Activate();
        // This refresh does not force a rescan, unlike StartEngine and the Refresh button.
        RefreshPrintersList(forceRescan: false);
    }

    private void RefreshPrintersList(bool forceRescan)
    {
        try
        {
            List<PrinterDetail> printers = RawSpoolerEngine.GetPrinters(forceRescan);
            _lvPrinters.BeginUpdate();
            _lvPrinters.Items.Clear();

            // Picks the row to preselect: the first printer that is both online and a thermal
            // candidate. For example, with [offline thermal, online laser, online thermal] it
            // picks index 2. With no match, row 0 is used, and an empty list selects nothing.
            int defaultIndex = -1;
            for (int i = 0; i < printers.Count; i++)
            {
                PrinterDetail p = printers[i];
                string name = p.IsDefault ? "★ " + p.Name : p.Name;
                string status = p.IsOnline ? "Online" : "Offline";
                // The full-page check wins over USB. A USB printer with a full-page driver is
                // still labelled Full-Page Driver.
                string route = RawSpoolerEngine.IsVirtualOrFullPagePrinter(p.Name, p.DriverName) ? "Full-Page Driver" : (p.IsUsb ? "Direct USB / RAW" : "RAW ESC/POS");

                // The Tag carries the PrinterDetail so GetSelectedOrThermalPrinter can read it
                // back from the selected row.
                var item = new ListViewItem(name) { Tag = p };
                item.SubItems.Add(p.PortName);
                item.SubItems.Add(p.DriverName);
                item.SubItems.Add(status);
                item.SubItems.Add(route);

                // Offline grey takes precedence over the teal used for online USB thermal
                // candidates.
                if (!p.IsOnline)
                    item.ForeColor = Color.FromArgb(148, 163, 184);
                else if (p.IsUsb && p.IsThermalCandidate)
                    item.ForeColor = Color.FromArgb(15, 118, 110);

                _lvPrinters.Items.Add(item);
                if (defaultIndex < 0 && p.IsOnline && p.IsThermalCandidate) defaultIndex = i;
            }

            if (defaultIndex >= 0)
            {
                _lvPrinters.Items[defaultIndex].Selected = true;
            }
            else if (_lvPrinters.Items.Count > 0)
            {
                _lvPrinters.Items[0].Selected = true;
            }

            _lvPrinters.EndUpdate();
        }
        catch (Exception ex)
        {
            AppendLogLine($"[{DateTime.Now:HH:mm:ss}] Printer enumeration error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the selected row's printer. If no row carrying a PrinterDetail is selected, it asks
    /// RawSpoolerEngine.ResolveTargetPrinter with a forced rescan. Null means no printer could be
    /// chosen.
    /// </summary>
    private PrinterDetail? GetSelectedOrThermalPrinter()
    {
        if (_lvPrinters.SelectedItems.Count > 0 && _lvPrinters.SelectedItems[0].Tag is PrinterDetail d)
            return d;

        return RawSpoolerEngine.ResolveTargetPrinter("", forceRescan: true);
    }

    private async Task RunTestPrintAsync()
    {
        PrinterDetail? target = GetSelectedOrThermalPrinter();
        if (target == null)
        {
            AppendLogLine($"[{DateTime.Now:HH:mm:ss}] No printer available for test print.");
            return;
        }

        // The dot width is read on the UI thread before the work moves to a worker thread.
        int dots = _cmbRollWidth.SelectedIndex == 1 ? 384 : 576;

        // The stopwatch splits build time from write time. For example, build 40 ms and total 115
        // ms logs Write 75 ms, and a 3,072-byte payload logs 3.0 KB.
        await Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] payload = RawSpoolerEngine.BuildTestPrintEscPos(target.Name, dots);
            long genMs = sw.ElapsedMilliseconds;

            bool ok = RawSpoolerEngine.SendRawToWindowsPrinter(target.Name, target.PortName, payload, out string method, out string error);
            sw.Stop();

            if (ok)
                AppendLogLine($"[{DateTime.Now:HH:mm:ss}] TEST OK -> {target.Name} via {method} | {payload.Length / 1024.0:F1} KB | Build {genMs}ms + Write {sw.ElapsedMilliseconds - genMs}ms = {sw.ElapsedMilliseconds}ms");
            else
                AppendLogLine($"[{DateTime.Now:HH:mm:ss}] TEST ERR -> {target.Name}: {error}");
        });
    }

    /// <summary>
    /// Sends the drawer-kick bytes without awaiting. Success or failure appears only in the log.
    /// </summary>
    private void KickSelectedDrawer()
    {
        PrinterDetail? target = GetSelectedOrThermalPrinter();
        if (target == null) return;

        Task.Run(() =>
        {
            byte[] kick = RawSpoolerEngine.GetCashDrawerKickBytes();
            bool ok = RawSpoolerEngine.SendRawToWindowsPrinter(target.Name, target.PortName, kick, out string method, out string error);
            AppendLogLine(ok
                ? $"[{DateTime.Now:HH:mm:ss}] Drawer kicked -> {target.Name} via {method}"
                : $"[{DateTime.Now:HH:mm:ss}] Drawer kick failed ({target.Name}): {error}");
        });
    }

    /// <summary>
    /// Runs synchronously on the UI thread, then forces a rescan so the list shows the printer's
    /// state after the purge.
    /// </summary>
    private void PurgeSelectedPrinter()
    {
        PrinterDetail? target = GetSelectedOrThermalPrinter();
        if (target == null) return;

        RawSpoolerEngine.PurgePrinterQueue(target.Name, out string result);
        AppendLogLine($"[{DateTime.Now:HH:mm:ss}] {result}");
        RefreshPrintersList(forceRescan: true);
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it re-posts itself with BeginInvoke and
    /// returns, and any exception from posting is swallowed. Once the form is disposed, it drops
    /// the line.
    /// </summary>
    private void AppendLogLine(string line)
    {
        if (IsDisposed) return;

        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => AppendLogLine(line))); } catch { }
            return;
        }

        // Caps the console size. At, say, 48,010 characters it keeps only the last 24,000 and then
        // appends, so trimming happens in large steps rather than on every line.
        if (_txtConsole.TextLength > 48000)
        {
            _txtConsole.Text = _txtConsole.Text.Substring(_txtConsole.TextLength - 24000);
        }

        _txtConsole.AppendText(line + Environment.NewLine);
    }

    private static Button CreateButton(string text, Color back, Color fore, int width)
    {
        var btn = new Button
        {
            Text = text,
            Width = width,
            Height = 32,
            BackColor = back,
            ForeColor = fore,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    /// <summary>
    /// Tries assets/icon.ico, then icon.ico next to the executable, then the executable's
    /// associated icon. Any exception, or no result, falls back to the generic system application
    /// icon.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            string assetIco = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icon.ico");
            if (System.IO.File.Exists(assetIco))
                return new Icon(assetIco);

            string appIco = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (System.IO.File.Exists(appIco))
                return new Icon(appIco);

            var extracted = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (extracted != null) return extracted;
        }
        catch { }

        return SystemIcons.Application;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close without the exit flag becomes a hide to the tray. Other close reasons, such
        // as Application.Exit or Windows shutdown, go on to release resources.
        if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // On the real exit path, the HTTP server and rasterizer are stopped and the tray icon is
        // removed.
        _trayIcon.Visible = false;
        _httpServer.Dispose();
        _rasterizer.Dispose();
        _trayIcon.Dispose();
        _trayMenu.Dispose();
        base.OnFormClosing(e);
    }

    public void ExitDaemon()
    {
        // The flag must be set before Close, or OnFormClosing would cancel the close as a user
        // close.
        _allowExit = true;
        _trayIcon.Visible = false;
        Close();
        // Application.Exit ends the message loop, so Application.Run in Main returns.
        Application.Exit();
    }
}
