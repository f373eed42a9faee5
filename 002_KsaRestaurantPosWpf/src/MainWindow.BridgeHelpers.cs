/*
 * Gives the main window its page-facing helpers. It finds monitors through user32 and places a
 * borderless customer-display window, holding a second WebView2, on one of them. It builds the
 * bridge script that gives the till page a promise-based zalrevoHost object over WebView2 messaging,
 * forwards update download progress to the page as JSON web messages, and runs the save and open
 * dialogs used for backups and restores. The display window and its WebView2 live in shared fields
 * that are reset to null on close, so the next open call builds a fresh pair. The display's
 * WebView2 borrows the main view's environment, so the main view must be able to initialise first.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using KsaRestaurantPos.Wpf.Services.License;
using KsaRestaurantPos.Wpf.Services.Hardware;
using KsaRestaurantPos.Wpf.Services.Database;

namespace KsaRestaurantPos.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One static client is shared by every window instance. Any request through it that runs
        /// past 5000 ms is cancelled and throws rather than waiting.
        /// </summary>
        private static readonly HttpClient _printDaemonHttp = new HttpClient { Timeout = TimeSpan.FromMilliseconds(5000) };

        /// <summary>
        /// Writes property names in camelCase and matches names regardless of case when reading, so
        /// "Store" and "store" both bind on deserialization.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Picks a monitor, then either moves the existing display window there or builds a new
        /// one. With screens [primary A, secondary B] the default is B. With targetDisplayId "2",
        /// the first non-primary monitor whose device name contains "2" (ignoring case) replaces B.
        /// If no secondary monitor matches, B stays. With only one monitor, the display covers that
        /// monitor.
        /// </summary>
        private void OpenSecondaryCustomerDisplayWindow(string? targetDisplayId = null)
        {
            try
            {
                var screens = ScreenHelper.GetScreens();
                // GetScreens always adds a fallback entry, so this guard only stops screens[0]
                // from being indexed on an empty list.
                if (screens.Count == 0) return;

                ScreenInfo targetScreen;
                if (screens.Count > 1)
                {
                    // screens[1] is used only when every entry reports itself as primary.
                    targetScreen = screens.FirstOrDefault(s => !s.IsPrimary) ?? screens[1];
                }
                else
                {
                    targetScreen = screens[0];
                }

                // A requested ID can never select the primary monitor. A match is searched among
                // secondary monitors only, and an unmatched ID keeps the default.
                if (!string.IsNullOrEmpty(targetDisplayId))
                {
                    var found = screens.FirstOrDefault(s => !s.IsPrimary && s.DeviceName.Contains(targetDisplayId, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        targetScreen = found;
                    }
                }

                var area = ToWpfUnits(targetScreen);

                // An open window is reused. It is restored, moved and sized onto the target first,
                // then maximized, and WPF maximizes a window on the monitor it currently sits on.
                if (_secondaryWindow != null)
                {
                    _secondaryWindow.WindowState = WindowState.Normal;
                    _secondaryWindow.Left = area.Left;
                    _secondaryWindow.Top = area.Top;
                    _secondaryWindow.Width = area.Width;
                    _secondaryWindow.Height = area.Height;
                    _secondaryWindow.WindowState = WindowState.Maximized;
                    // A window that is already visible is only repositioned, not shown again.
                    if (!_secondaryWindow.IsVisible)
                    {
                        _secondaryWindow.Show();
                    }
                    return;
                }

                // Manual startup and Normal state make Left, Top, Width and Height place the
                // window exactly. ShowActivated false keeps keyboard focus on the till. Topmost
                // applies only on a secondary monitor, so a single-screen setup is not covered by
                // the display.
                _secondaryWindow = new Window
                {
                    Title = "Customer Display — zalrevoBooks",
                    WindowStyle = System.Windows.WindowStyle.None,
                    WindowState = WindowState.Normal,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = area.Left,
                    Top = area.Top,
                    Width = area.Width,
                    Height = area.Height,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Topmost = !targetScreen.IsPrimary
                };

                _secondaryWebView = new Microsoft.Web.WebView2.Wpf.WebView2();
                _secondaryWindow.Content = _secondaryWebView;

                // A closed WPF window cannot be shown again. Clearing both fields here makes the
                // next open call build a new window instead of touching the closed one.
                _secondaryWindow.Closed += (s, ev) =>
                {
                    _secondaryWindow = null;
                    _secondaryWebView = null;
                };

                // WebView2 setup waits until the window has loaded. The main view's CoreWebView2
                // is awaited first, and its environment is reused so both views share one browser
                // environment. The display's HTML then comes from CustomerDisplayService as a
                // string. Any failure is swallowed, leaving a blank window.
                _secondaryWindow.Loaded += async (s, ev) =>
                {
                    try
                    {
                        await PosWebView.EnsureCoreWebView2Async();
                        var posCore = PosWebView.CoreWebView2;
                        // The _secondaryWebView check covers the window being closed while the
                        // awaits above were pending, because the Closed handler nulls the field.
                        if (posCore != null && posCore.Environment != null && _secondaryWebView != null)
                        {
                            await _secondaryWebView.EnsureCoreWebView2Async(posCore.Environment);
                            // Once the page has loaded it gets the welcome texts and the till's
                            // last order state, which may have been sent before it could listen.
                            _secondaryWebView.CoreWebView2.NavigationCompleted += (_, _) => ReplayCustomerDisplay();
                            _secondaryWebView.CoreWebView2.NavigateToString(KsaRestaurantPos.Wpf.Services.Hardware.CustomerDisplayService.GetHtmlForWebView());
                        }
                    }
                    catch
                    {
                    }
                };

                // Showing the window raises Loaded, which starts the asynchronous WebView2 setup
                // above.
                _secondaryWindow.Show();
            }
            catch (Exception ex)
            {
                // A window that failed to open is closed, so callers see no display as open.
                CloseSecondaryCustomerDisplayWindow();
            }
        }

        /// <summary>
        /// Close raises the Closed handler, which also clears the fields. The explicit nulls keep
        /// the state reset even if Close throws part-way, since exceptions are swallowed.
        /// </summary>
        private void CloseSecondaryCustomerDisplayWindow()
        {
            try
            {
                if (_secondaryWindow != null)
                {
                    _secondaryWindow.Close();
                    _secondaryWindow = null;
                    _secondaryWebView = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// A monitor's bounds are device pixels; WPF places windows in device-independent units, so
        /// they are scaled by the main window's display scaling.
        /// </summary>
        private Rect ToWpfUnits(ScreenInfo screen) =>
            Rect.Transform(new Rect(screen.Left, screen.Top, screen.Width, screen.Height),
                PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity);

        /// <summary>
        /// Holds one monitor's full bounds taken from rcMonitor, so the taskbar area is included.
        /// Width and Height are the rectangle's edge differences.
        /// </summary>
        public class ScreenInfo
        {
            public string DeviceName { get; set; } = "";
            public bool IsPrimary { get; set; }
            public int Left { get; set; }
            public int Top { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Wraps user32 monitor enumeration into a list of ScreenInfo that is never empty.
        /// </summary>
        public static class ScreenHelper
        {
            /// <summary>
            /// Bit in MONITORINFOEX.dwFlags that marks the primary monitor.
            /// </summary>
            private const uint MONITORINFOF_PRIMARY = 1;

            /// <summary>
            /// Field order must match the native extended monitor-info structure: size, monitor
            /// rect, work rect, flags, then a 32-character device name. CharSet.Auto matches the
            /// GetMonitorInfo import, so the string width agrees with the entry point that is
            /// called.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            private struct MONITORINFOEX
            {
                public int cbSize;
                public Rect rcMonitor;
                public Rect rcWork;
                public uint dwFlags;
                /// <summary>
                /// Marshals a fixed inline 32-character buffer. The managed string ends at the
                /// first null character.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public string szDevice;
            }

            /// <summary>
            /// Right and bottom are exclusive edges, so width is right minus left. For example,
            /// (1920, 0, 3200, 1024) gives 1280 by 1024.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct Rect
            {
                public int left;
                public int top;
                public int right;
                public int bottom;
            }

            /// <summary>
            /// Passing zero for both hdc and the clip rectangle enumerates every monitor on the
            /// desktop. The callback runs once per monitor before the call returns.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
            private static extern bool EnumDisplayMonitors(
                IntPtr hdc,
                IntPtr lprcClip,
                MonitorEnumDelegate lpfnEnum,
                IntPtr dwData);

            /// <summary>
            /// Returning true from this callback keeps the enumeration going; false stops it.
            /// </summary>
            private delegate bool MonitorEnumDelegate(
                IntPtr hMonitor,
                IntPtr hdcMonitor,
                ref Rect rcMonitor,
                IntPtr dwData);

            [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
            private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

            /// <summary>
            /// Returns monitors in enumeration order. If enumeration fails or yields nothing, a
            /// single primary entry is returned instead.
            /// </summary>
            public static List<ScreenInfo> GetScreens()
            {
                var screens = new List<ScreenInfo>();

                try
                {
                    // The lambda fills the captured list directly. This works because every
                    // callback completes before EnumDisplayMonitors returns.
                    EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdcMonitor, ref Rect rect, IntPtr data) =>
                    {
                        var monitorInfo = new MONITORINFOEX();
                        // cbSize must hold the extended structure's size before the call. That
                        // size tells GetMonitorInfo to also fill in the device name.
                        monitorInfo.cbSize = Marshal.SizeOf(monitorInfo);
                        // A monitor whose info cannot be read is left out rather than added with
                        // empty bounds.
                        if (GetMonitorInfo(hMonitor, ref monitorInfo))
                        {
                            screens.Add(new ScreenInfo
                            {
                                DeviceName = monitorInfo.szDevice,
                                IsPrimary = (monitorInfo.dwFlags & MONITORINFOF_PRIMARY) != 0,
                                Left = monitorInfo.rcMonitor.left,
                                Top = monitorInfo.rcMonitor.top,
                                Width = monitorInfo.rcMonitor.right - monitorInfo.rcMonitor.left,
                                Height = monitorInfo.rcMonitor.bottom - monitorInfo.rcMonitor.top
                            });
                        }
                        // Returning true continues on to the next monitor.
                        return true;
                    }, IntPtr.Zero);
                }
                catch
                {
                }

                // The fallback places one primary screen at the origin, sized from
                // SystemParameters. Those values are device-independent units, not the raw pixels
                // the enumeration reports.
                if (screens.Count == 0)
                {
                    screens.Add(new ScreenInfo
                    {
                        DeviceName = "\\\\.\\DISPLAY1",
                        IsPrimary = true,
                        Left = 0,
                        Top = 0,
                        Width = (int)SystemParameters.PrimaryScreenWidth,
                        Height = (int)SystemParameters.PrimaryScreenHeight
                    });
                }

                return screens;
            }
        }

        /// <summary>
        /// Returns the script text that defines window.zalrevoHost in the page. A second run returns
        /// early, so existing callbacks and pending calls survive. Most methods go through
        /// callHost, while backup.verify, cloud, reports and config resolve locally without
        /// contacting the host. In this literal, update.onProgress sits in the update object
        /// written last.
        /// </summary>
        private static string GetZalrevoBridgeScript()
        {
            // callHost posts {_zalrevoBridgeId, id, channel, payload, arg} and stores resolve and
            // reject under an id such as "msg_3_" plus the current milliseconds. A host reply
            // carrying that id resolves with result, or rejects with an Error whose code defaults
            // to 'internal'. Messages typed zalrevo:scale:data, status, error or zalrevo:update:progress
            // are not replies: each registered callback receives data.data. The database.choose,
            // database.sync, database.resetAndPullFromCloud and sync.now calls clear
            // zalrevoOfflineStore only after the host succeeds. choose also drops the cloud
            // localStorage keys unless store is 'aws'. auth.logout clears storage before calling
            // the host.
            return @"
(function() {
  if (window.zalrevoHost) return;

  var msgId = 0;
  var pending = {};

  window.chrome.webview.addEventListener('message', function(event) {
    var data = event.data;
    if (typeof data === 'string') {
      try { data = JSON.parse(data); } catch(e) {}
    }
    if (data && data.type === 'zalrevo:scale:data' && window._zalrevoScaleDataCbs) {
      window._zalrevoScaleDataCbs.forEach(function(cb) { try { cb(data.data); } catch(e) {} });
      return;
    }
    if (data && data.type === 'zalrevo:scale:status' && window._zalrevoScaleStatusCbs) {
      window._zalrevoScaleStatusCbs.forEach(function(cb) { try { cb(data.data); } catch(e) {} });
      return;
    }
    if (data && data.type === 'zalrevo:scale:error' && window._zalrevoScaleErrorCbs) {
      window._zalrevoScaleErrorCbs.forEach(function(cb) { try { cb(data.data); } catch(e) {} });
      return;
    }
    if (data && data.type === 'zalrevo:update:progress' && window._zalrevoUpdateProgressCbs) {
      window._zalrevoUpdateProgressCbs.forEach(function(cb) { try { cb(data.data); } catch(e) {} });
      return;
    }
    var bridgeId = data && (data._zalrevoBridgeId || data.id);
    if (bridgeId && pending[bridgeId]) {
      var p = pending[bridgeId];
      delete pending[bridgeId];
      if (data.error) {
        var err = new Error(typeof data.error === 'string' ? data.error : (data.error.message || 'Host error'));
        err.code = (data.error && data.error.code) || 'internal';
        p.reject(err);
      } else {
        p.resolve(data.result);
      }
    }
  });

  function callHost(channel, arg) {
    return new Promise(function(resolve, reject) {
      var id = 'msg_' + (++msgId) + '_' + Date.now();
      pending[id] = { resolve: resolve, reject: reject };
      window.chrome.webview.postMessage({
        _zalrevoBridgeId: id,
        id: id,
        channel: channel,
        payload: arg || {},
        arg: arg || {}
      });
    });
  }

  window.zalrevoHost = {
    _isWeb: false,
    store: 'postgres',
    db: function(op) { return callHost('zalrevo:db', op); },
    nativeDb: function(op) { return callHost('zalrevo:db', op); },
    status: function() { return callHost('zalrevo:status'); },
    auth: {
      status: function() { return callHost('zalrevo:auth:status'); },
      login: function(input) { return callHost('zalrevo:auth:login', input); },
      loginPin: function(pin) {
        var p = (typeof pin === 'string') ? pin : ((pin && pin.pin) ? pin.pin : pin);
        return callHost('zalrevo:auth:loginPin', { pin: p });
      },
      logout: function() {
        try {
          if (window.localStorage) {
            window.localStorage.removeItem('zalrevo.session');
            window.localStorage.removeItem('zalrevo.user');
            window.localStorage.removeItem('eb_user');
          }
          if (window.sessionStorage) window.sessionStorage.clear();
        } catch(e){}
        return callHost('zalrevo:auth:logout');
      },
      me: function() { return callHost('zalrevo:auth:me'); },
      list: function() { return callHost('zalrevo:auth:list'); },
      create: function(input) { return callHost('zalrevo:auth:create', input); },
      update: function(id, patch) { return callHost('zalrevo:auth:update', { id: id, patch: patch }); },
      remove: function(id) { return callHost('zalrevo:auth:delete', { id: id }); },
      setup: function(input) { return callHost('zalrevo:auth:setup', input); }
    },
    license: {
      check: function() { return callHost('zalrevo:license:check'); },
      activate: function(licenseKey) { return callHost('zalrevo:license:activate', { licenseKey: licenseKey }); },
      applyToken: function(token) { return callHost('zalrevo:license:applyToken', { token: token }); },
      inspectToken: function(token) { return callHost('zalrevo:license:inspectToken', { token: token }); },
      heartbeat: function() { return callHost('zalrevo:license:heartbeat'); },
      deactivate: function() { return callHost('zalrevo:license:deactivate'); },
      nodeId: function() { return callHost('zalrevo:license:nodeId'); },
      setTrialMode: function(mode) { return callHost('zalrevo:license:setTrialMode', { mode: mode }); }
    },
    update: {
      check: function(url) { return callHost('zalrevo:update:check', { url: url }); },
      fetch: function(url) { return callHost('zalrevo:update:fetch', { url: url }); },
      install: function() { return callHost('zalrevo:update:install'); },
      apply: function() { return callHost('zalrevo:update:apply'); },
      status: function() { return callHost('zalrevo:update:status'); }
    },
    database: {
      options: function() { return callHost('zalrevo:db:options'); },
      test: function(s) { return callHost('zalrevo:db:test', s); },
      choose: function(s) {
        return callHost('zalrevo:db:choose', s).then(async function(res) {
          try {
            if (window.localStorage && s && s.store !== 'aws') {
              window.localStorage.removeItem('zalrevo.cloudActive');
              window.localStorage.removeItem('zalrevo.cloudMode');
            }
            if (window.zalrevoOfflineStore && typeof window.zalrevoOfflineStore.clearAll === 'function') {
              await window.zalrevoOfflineStore.clearAll();
            }
          } catch(e) {}
          return res;
        });
      },
      sync: function(s) {
        return callHost('zalrevo:db:sync', s).then(async function(res) {
          try {
            if (window.zalrevoOfflineStore && typeof window.zalrevoOfflineStore.clearAll === 'function') {
              await window.zalrevoOfflineStore.clearAll();
            }
          } catch(e) {}
          return res;
        });
      },
      resetAndPullFromCloud: function(s) {
        return callHost('zalrevo:db:resetAndPullFromCloud', s || { full: true, resetLocal: true, pullOnly: true }).then(async function(res) {
          try {
            if (window.zalrevoOfflineStore && typeof window.zalrevoOfflineStore.clearAll === 'function') {
              await window.zalrevoOfflineStore.clearAll();
            }
          } catch(e) {}
          return res;
        });
      },
      restart: function() { return callHost('zalrevo:db:restart'); },
      vacuum: function() { return callHost('zalrevo:db:vacuum'); },
      integrityCheck: function() { return callHost('zalrevo:db:integrityCheck'); }
    },
    sync: {
      now: function(s) {
        return callHost('zalrevo:sync:now', s).then(async function(res) {
          try {
            if (window.zalrevoOfflineStore && typeof window.zalrevoOfflineStore.clearAll === 'function') {
              await window.zalrevoOfflineStore.clearAll();
            }
          } catch(e) {}
          return res;
        });
      },
      status: function() { return callHost('zalrevo:sync:status'); }
    },
    printing: {
      list: function() { return callHost('zalrevo:print:list'); },
      probe: function(addr) { return callHost('zalrevo:print:probe', { address: addr }); },
      print: function(arg) { return callHost('zalrevo:print:job', arg); },
      kickDrawer: function(printer) { return callHost('zalrevo:print:kickDrawer', { printer: printer }); }
    },
    scale: {
      listPorts: function() { return callHost('zalrevo:scale:listPorts'); },
      detect: function(opts) { return callHost('zalrevo:scale:detect', opts); },
      connect: function(opts) { return callHost('zalrevo:scale:connect', opts); },
      disconnect: function() { return callHost('zalrevo:scale:disconnect'); },
      zero: function() { return callHost('zalrevo:scale:zero'); },
      tare: function() { return callHost('zalrevo:scale:tare'); },
      status: function() { return callHost('zalrevo:scale:status'); },
      onData: function(cb) {
        if (!window._zalrevoScaleDataCbs) window._zalrevoScaleDataCbs = [];
        window._zalrevoScaleDataCbs.push(cb);
        return function() {
          var idx = window._zalrevoScaleDataCbs.indexOf(cb);
          if (idx !== -1) window._zalrevoScaleDataCbs.splice(idx, 1);
        };
      },
      onStatus: function(cb) {
        if (!window._zalrevoScaleStatusCbs) window._zalrevoScaleStatusCbs = [];
        window._zalrevoScaleStatusCbs.push(cb);
      },
      onError: function(cb) {
        if (!window._zalrevoScaleErrorCbs) window._zalrevoScaleErrorCbs = [];
        window._zalrevoScaleErrorCbs.push(cb);
      }
    },
    zatca: {
      status: function() { return callHost('zalrevo:zatca:status'); },
      save: function(patch) { return callHost('zalrevo:zatca:save', patch); },
      generate: function(p) { return callHost('zalrevo:zatca:generate', p); },
      getCsr: function() { return callHost('zalrevo:zatca:getCsr'); },
      onboard: function(p) { return callHost('zalrevo:zatca:onboard', p); },
      exchangeProduction: function(p) { return callHost('zalrevo:zatca:exchangeProduction', p); },
      submitInvoice: function(p) { return callHost('zalrevo:zatca:submitInvoice', p); }
    },
    file: {
      open: function(opts) { return callHost('zalrevo:file:open', opts); },
      save: function(opts) { return callHost('zalrevo:file:save', opts); }
    },
    customerDisplay: {
      getConfig: function() { return callHost('zalrevo:customerDisplay:getConfig'); },
      saveConfig: function(cfg) { return callHost('zalrevo:customerDisplay:saveConfig', cfg); },
      getDisplays: function() { return callHost('zalrevo:customerDisplay:getDisplays'); },
      getPorts: function() { return callHost('zalrevo:customerDisplay:getPorts'); },
      listPorts: function() { return callHost('zalrevo:customerDisplay:getPorts'); },
      openWindow: function(opts) { return callHost('zalrevo:customerDisplay:openWindow', opts); },
      closeWindow: function() { return callHost('zalrevo:customerDisplay:closeWindow'); },
      sendState: function(s) { return callHost('zalrevo:customerDisplay:sendState', s); },
      writePole: function(arg) { return callHost('zalrevo:customerDisplay:writePole', arg); }
    },
    backup: {
      list: function() { return callHost('zalrevo:backup:list'); },
      now: function() { return callHost('zalrevo:backup:now'); },
      saveAs: function(opts) { return callHost('zalrevo:backup:saveAs', opts); },
      import: function(opts) { return callHost('zalrevo:backup:import', opts); },
      restore: function(file) { return callHost('zalrevo:backup:restore', { file: file }); },
      verify: function() { return Promise.resolve({ ok: true }); }
    },
    cloud: {
      status: function() { return Promise.resolve({ connected: false }); }
    },
    reports: {
      status: function() { return Promise.resolve({ active: false }); }
    },
    config: {
      get: function() { return Promise.resolve({ store: 'mssql' }); },
      set: function() { return Promise.resolve({ ok: true }); }
    },
    window: {
      close: function() { return callHost('zalrevo:window:close'); },
      toggleFullScreen: function() { return callHost('zalrevo:window:toggleFullScreen'); },
      isFullScreen: function() { return callHost('zalrevo:window:isFullScreen'); }
    },
    update: {
      check: function(url) { return callHost('zalrevo:update:check', { url: url }); },
      fetch: function(url) { return callHost('zalrevo:update:fetch', { url: url }); },
      install: function() { return callHost('zalrevo:update:install'); },
      apply: function() { return callHost('zalrevo:update:apply'); },
      status: function() { return callHost('zalrevo:update:status'); },
      onProgress: function(cb) {
        if (!window._zalrevoUpdateProgressCbs) window._zalrevoUpdateProgressCbs = [];
        if (typeof cb === 'function') window._zalrevoUpdateProgressCbs.push(cb);
        return function() {
          var idx = window._zalrevoUpdateProgressCbs.indexOf(cb);
          if (idx !== -1) window._zalrevoUpdateProgressCbs.splice(idx, 1);
        };
      }
    },
    version: function() { return callHost('zalrevo:version'); }
  };
})();
";
        }

        /// <summary>
        /// Passes the database service to the license service and returns its result unchanged.
        /// </summary>
        private LicenseCheckResult GetCurrentLicense()
        {
            return _licenseService.CheckLicense(_dbService);
        }

        /// <summary>
        /// Returns the assigned text, because a C# assignment expression evaluates to the value
        /// assigned.
        /// </summary>
        private string ResetActiveUserText()
        {
            return txtActiveUser.Text = "Please Sign In";
        }

        /// <summary>
        /// May be called off the UI thread. Dispatcher.Invoke runs the body on the UI thread and
        /// blocks the caller until it finishes. Nothing is sent before the page's WebView2 exists.
        /// Example: pct 42.357, 52428800 bytes downloaded, total 0 gives percent 42.4, downloadedMb
        /// "50.0" and totalMb "Unknown". The megabyte strings use the current culture's decimal
        /// separator.
        /// </summary>
        private void OnUpdateProgressChanged(double pct, long downloadedBytes, long totalBytes, string speed)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (PosWebView.CoreWebView2 != null)
                {
                    var message = new
                    {
                        type = "zalrevo:update:progress",
                        data = new
                        {
                            percent = Math.Round(pct, 1),
                            downloadedBytes,
                            totalBytes,
                            downloadedMb = (downloadedBytes / 1024.0 / 1024.0).ToString("F1"),
                            totalMb = totalBytes > 0 ? (totalBytes / 1024.0 / 1024.0).ToString("F1") : "Unknown",
                            speed
                        }
                    };
                    // The anonymous type's property names are already lower camelCase, so default
                    // serialization keeps them as written. type sits at the top level of the
                    // posted object and the fields under data, which the bridge hands to callbacks.
                    PosWebView.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(message));
                }
            });
        }

        private void ShowScaleOffStatus()
        {
            // Shows the scale service's current port in brackets, for example "⚖ Off (COM3)".
            txtScaleWeight.Text = $"⚖ Off ({_scaleService.CurrentPort})";
        }

        /// <summary>
        /// Returns {name, isDefault} pairs in the printer service's order. isDefault is true only
        /// for an exact, case-sensitive string match with the default printer's name.
        /// </summary>
        private static object ListInstalledPrinters()
        {
            string defaultP = PrinterService.DefaultPrinterName;
            return PrinterService.GetInstalledPrinters()
                .Select(p => new { name = p, isDefault = p == defaultP })
                .ToList();
        }

        /// <summary>
        /// Shows a modal save dialog whose default name carries today's date in yyyy-MM-dd form,
        /// then has the database service write the backup to the chosen path. The three tuple items
        /// become file, name and size. Cancelling returns nulls and size 0 with canceled true, so
        /// the page gets the same keys either way.
        /// </summary>
        private object CreateDbSnapshotBackupWithDialog()
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Database Snapshot As",
                Filter = "JSON Backup (*.json)|*.json|zalrevoBooks Snapshot (*.eonsdb)|*.eonsdb|All Files (*.*)|*.*",
                FileName = $"eonsbooks-db-backup-{DateTime.Now:yyyy-MM-dd}.json"
            };

            // ShowDialog returns a nullable bool that is true only when the user confirms.
            // Cancelling or closing the dialog skips the backup.
            if (sfd.ShowDialog(this) == true && !string.IsNullOrEmpty(sfd.FileName))
            {
                var res = _dbService.CreateBackupFile(sfd.FileName);
                return new { canceled = false, file = res.file, name = res.name, size = res.size };
            }

            return new { canceled = true, file = (string?)null, name = (string?)null, size = 0L };
        }

        /// <summary>
        /// Only chooses a file and restores nothing. CheckFileExists makes the dialog refuse a
        /// typed name that does not exist. The result carries the full path and the bare file name.
        /// </summary>
        private object OpenRestoreFileDialog()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Backup File to Restore",
                Filter = "Backup Files (*.json;*.eonsdb;*.db)|*.json;*.eonsdb;*.db|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (ofd.ShowDialog(this) == true && !string.IsNullOrEmpty(ofd.FileName))
            {
                return new { canceled = false, file = ofd.FileName, name = System.IO.Path.GetFileName(ofd.FileName) };
            }

            return new { canceled = true, file = (string?)null, name = (string?)null };
        }

        /// <summary>
        /// Returns the chosen full path, or null on cancel. Unlike the restore picker, this filter
        /// also accepts .sqlite files.
        /// </summary>
        private string? OpenImportFileDialog()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Backup File to Restore (.json / .eonsdb / .db)",
                Filter = "Backup Files (*.json;*.eonsdb;*.db;*.sqlite)|*.json;*.eonsdb;*.db;*.sqlite|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            var backupDir = _dbService.GetBackupDirectory();
            // The dialog opens in the backup directory only when it exists and already holds at
            // least one file. Otherwise the dialog's default starting folder is used.
            if (Directory.Exists(backupDir) && Directory.GetFiles(backupDir).Length > 0)
            {
                ofd.InitialDirectory = backupDir;
            }

            if (ofd.ShowDialog(this) == true)
            {
                return ofd.FileName;
            }

            return null;
        }

        /// <summary>
        /// Returns the path of a chosen .rar, .zip or .sql file, or null on cancel. The file is not
        /// opened or read here.
        /// </summary>
        private string? OpenPosBackupFileDialog()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select POS System Backup (.rar / .zip / .sql)",
                Filter = "POS Backups (*.rar;*.zip;*.sql)|*.rar;*.zip;*.sql|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (ofd.ShowDialog(this) == true)
            {
                return ofd.FileName;
            }

            return null;
        }
    }
}
