/*
 * Renders bill and kitchen-ticket HTML into PNG images, or sends it to a printer, using two
 * WebView2 controls on one hidden host form. InitializeAsync must finish before any render or
 * print does real work, because both wait on a shared readiness signal and give up after a
 * timeout. All browser work is marshalled onto the form's UI thread. Each view has its own
 * semaphore, so a bill job and a kitchen job can overlap while jobs on the same view run one at a
 * time. Page height always comes from measuring the loaded document with script, so the image or
 * page matches the content.
 */
#pragma warning disable CS8632
#nullable enable
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TormeVo
{
    public sealed class WinFormsThermalRasterizer : IDisposable
    {
        /// <summary>
        /// Owns both browser views; it is placed far off-screen and can grow taller than the screen
        /// so long receipts can be laid out at full height.
        /// </summary>
        private readonly OffscreenHostForm _hostForm;
        private readonly WebView2 _billWv;
        private readonly WebView2 _kotWv;
        private CoreWebView2Environment? _env;
        /// <summary>
        /// Completes exactly once: true after a successful InitializeAsync, false if it threw.
        /// Continuations run asynchronously so that awaiting callers do not run inline inside
        /// InitializeAsync.
        /// </summary>
        private readonly TaskCompletionSource<bool> _readyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Guards _billWv for both RenderHtmlToPngAsync and PrintFullPageViaDriverAsync, since
        /// printing reuses the bill view; _kotLock guards only _kotWv.
        /// </summary>
        private readonly SemaphoreSlim _billLock = new(1, 1);
        private readonly SemaphoreSlim _kotLock = new(1, 1);
        private bool _disposed;

        /// <summary>
        /// Stays false while initialization is pending, and also when it failed.
        /// </summary>
        public bool IsReady => _readyTcs.Task.IsCompletedSuccessfully && _readyTcs.Task.Result;

        /// <summary>
        /// The thread that runs this constructor owns the form, and InvokeOnUiAsync later marshals
        /// all browser work back to it. The two views sit 310 px apart so they never overlap on the
        /// host form.
        /// </summary>
        public WinFormsThermalRasterizer()
        {
            _hostForm = new OffscreenHostForm();
            _billWv = new WebView2
            {
                Location = new Point(0, 0),
                Size = new Size(280, 180),
                DefaultBackgroundColor = Color.White
            };
            _kotWv = new WebView2
            {
                Location = new Point(310, 0),
                Size = new Size(280, 180),
                DefaultBackgroundColor = Color.White
            };

            _hostForm.Controls.Add(_billWv);
            _hostForm.Controls.Add(_kotWv);
            _hostForm.Show();
        }

        /// <summary>
        /// Never throws. Any failure while creating the environment or the views resolves readiness
        /// to false, and render or print calls then return null or false immediately.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                await InvokeOnUiAsync(async () =>
                {
                    string userData = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "FenroDexRestaurant", "PrintManagerWebView2");
                    // The user-data folder must exist before the environment is created. Both
                    // views share this one environment and therefore one profile folder.
                    Directory.CreateDirectory(userData);

                    // Keep hidden browser instances from being throttled or backgrounded.
                    var options = new CoreWebView2EnvironmentOptions("--disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling --disable-background-timer-throttling --disable-renderer-backgrounding");
                    _env = await CoreWebView2Environment.CreateAsync(null, userData, options);
                    await _billWv.EnsureCoreWebView2Async(_env);
                    await _kotWv.EnsureCoreWebView2Async(_env);

                    ConfigureWebView(_billWv);
                    ConfigureWebView(_kotWv);

                    // Loads an empty white page so each view has a document before the first job
                    // arrives.
                    _billWv.NavigateToString("<html><body style='margin:0;background:#fff'></body></html>");
                    _kotWv.NavigateToString("<html><body style='margin:0;background:#fff'></body></html>");
                });

                _readyTcs.TrySetResult(true);
            }
            catch
            {
                _readyTcs.TrySetResult(false);
            }
        }

        /// <summary>
        /// Hides browser UI such as context menus, DevTools, the status bar and zoom controls. It
        /// does nothing if the core view was not created.
        /// </summary>
        private static void ConfigureWebView(WebView2 wv)
        {
            if (wv.CoreWebView2 == null) return;
            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
        }

        /// <summary>
        /// Runs async work on the form's thread and returns its result. On that thread it calls
        /// work directly; otherwise it posts the work with BeginInvoke and bridges the result or
        /// exception through a TaskCompletionSource.
        /// </summary>
        private Task<T> InvokeOnUiAsync<T>(Func<Task<T>> work)
        {
            // After the form is disposed no work runs, and callers get default(T): null for a PNG,
            // false for a print.
            if (_hostForm.IsDisposed) return Task.FromResult(default(T)!);

            if (!_hostForm.InvokeRequired)
                return work();

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The async lambda runs as a fire-and-forget delegate, so every exception must be
            // caught here and moved into tcs, or the caller would never see it.
            _hostForm.BeginInvoke(new Action(async () =>
            {
                try
                {
                    tcs.TrySetResult(await work());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));
            return tcs.Task;
        }

        /// <summary>
        /// The non-generic overload wraps the work so that it returns a dummy true and reuses the
        /// generic path.
        /// </summary>
        private Task InvokeOnUiAsync(Func<Task> work) => InvokeOnUiAsync(async () => { await work(); return true; });

        /// <summary>
        /// Checks paper size first, then the HTML, and matches substrings without regard to case.
        /// For example, paperSize " Letter " or HTML containing "size:a4" both return true, while
        /// "80mm" with no matching markup returns false. Null or blank inputs simply skip their
        /// check.
        /// </summary>
        public static bool IsFullSheetHtml(string? paperSize, string? html)
        {
            if (!string.IsNullOrWhiteSpace(paperSize))
            {
                string ps = paperSize.Trim().ToLowerInvariant();
                if (ps.Contains("a4") || ps.Contains("a5") || ps.Contains("letter"))
                    return true;
            }
            if (!string.IsNullOrWhiteSpace(html))
            {
                if (html.Contains("size: A4", StringComparison.OrdinalIgnoreCase) ||
                    html.Contains("size:A4", StringComparison.OrdinalIgnoreCase) ||
                    html.Contains("size: A5", StringComparison.OrdinalIgnoreCase) ||
                    html.Contains("sec-a4", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns PNG bytes, or null when the rasterizer is not ready within 8 s, the view is
        /// missing, navigation fails, or anything throws. It tries a DevTools screenshot first,
        /// then falls back to resizing the view and taking a preview capture.
        /// </summary>
        public async Task<byte[]?> RenderHtmlToPngAsync(string html, int cssWidth = 280, bool isKot = false)
        {
            // A timeout and a failed initialization are treated alike; the second await only runs
            // once readiness is known to be complete.
            if (await Task.WhenAny(_readyTcs.Task, Task.Delay(8000)) != _readyTcs.Task || !(await _readyTcs.Task))
                return null;

            // The lock is chosen before entering the UI thread, so the wait never blocks the UI
            // thread itself.
            var sem = isKot ? _kotLock : _billLock;
            await sem.WaitAsync();
            try
            {
                return await InvokeOnUiAsync(async () =>
                {
                    var wv = isKot ? _kotWv : _billWv;
                    if (wv.CoreWebView2 == null) return null;

                    // Only widths in the range 121–220 are used as given; everything else,
                    // including the default 280, becomes 284. For example, 200 stays 200, 280
                    // becomes 284 and 100 becomes 284.
                    int wPx = (cssWidth > 120 && cssWidth <= 220) ? cssWidth : 284;

                    // Forces the page and known receipt containers to exactly wPx wide with auto
                    // height and no scrollbars, and hides guide elements and .no-print. The
                    // !important rules override the page's own styles.
                    var antiScrollCss = new System.Text.StringBuilder();
                    antiScrollCss.Append("<style id=\"anti-scrollbar-css\">");
                    antiScrollCss.Append($"html, body {{ margin: 0 !important; padding: 0 !important; width: {wPx}px !important; max-width: {wPx}px !important; height: auto !important; min-height: 0 !important; max-height: none !important; background: #fff !important; overflow-x: hidden !important; overflow-y: visible !important; scrollbar-width: none !important; -ms-overflow-style: none !important; }}");
                    antiScrollCss.Append("::-webkit-scrollbar { display: none !important; width: 0 !important; height: 0 !important; }* { scrollbar-width: none !important; }");
                    antiScrollCss.Append($".sec-sheet, .sec-thermal {{ max-width: {wPx}px !important; height: auto !important; max-height: none !important; margin: 0 auto !important; padding: 0 !important; zoom: 1 !important; overflow: visible !important; }}");
                    antiScrollCss.Append($".kt-sheet, .thermal-wrap {{ width: {wPx}px !important; max-width: {wPx}px !important; height: auto !important; max-height: none !important; margin: 0 !important; padding: 2px 6px !important; box-sizing: border-box !important; overflow-x: hidden !important; overflow-y: visible !important; }}");
                    antiScrollCss.Append(".kt-boundary-guide, .kt-cut-guide, .no-print { display: none !important; }</style>");

                    // Removes <link> tags and @import rules that point at http(s) URLs, so only
                    // inline or local styles remain for rendering.
                    string htmlStripped = System.Text.RegularExpressions.Regex.Replace(html ?? "", @"<link\b[^>]*href\s*=\s*[""']https?://[^>]*>", "", RegexOptions.IgnoreCase);
                    htmlStripped = System.Text.RegularExpressions.Regex.Replace(htmlStripped, @"@import\s+url\(\s*[""']?https?://[^)]+\)\s*;?", "", RegexOptions.IgnoreCase);

                    // Injects the override CSS just before the head closes; if there is no head,
                    // it is prepended to the document instead.
                    string preparedHtml = htmlStripped.Contains("</head>", StringComparison.OrdinalIgnoreCase)
                        ? htmlStripped.Replace("</head>", antiScrollCss.ToString() + "</head>", StringComparison.OrdinalIgnoreCase)
                        : antiScrollCss.ToString() + htmlStripped;

                    wv.Width = wPx;

                    bool usedFastDom = false;
                    int measuredDocH = 0;

                    // Fast path: replace the document in place instead of navigating.
                    // Only applied to HTML without scripts.
                    if (!preparedHtml.Contains("<script", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            wv.Height = 160;
                            // Serializing to JSON produces a valid JavaScript string literal, so
                            // quotes and newlines in the HTML cannot break the injected script.
                            string safeHtmlJson = JsonSerializer.Serialize(preparedHtml);
                            // Rewrites the current document in place, waits at most 150 ms for
                            // images and then one animation frame, and returns the largest of the
                            // root height, the body height and the lowest bottom edge among the
                            // listed elements. The result is never below 140, and 0 is returned on
                            // error.
                            string fastScript = @"(async function() {
                                try {
                                    window.scrollTo(0, 0);
                                    document.open();
                                    document.write(" + safeHtmlJson + @");
                                    document.close();
                                    if (document.documentElement) { document.documentElement.style.overflowX = 'hidden'; document.documentElement.style.overflowY = 'visible'; document.documentElement.style.height = 'auto'; document.documentElement.style.scrollbarWidth = 'none'; }
                                    if (document.body) { document.body.style.overflowX = 'hidden'; document.body.style.overflowY = 'visible'; document.body.style.height = 'auto'; document.body.style.scrollbarWidth = 'none'; }
                                    var imgs = Array.prototype.slice.call(document.images || []);
                                    if (imgs.length) {
                                        await Promise.race([
                                            Promise.all(imgs.map(function(im) { return im.complete ? Promise.resolve() : (im.decode ? im.decode().catch(function(){}) : new Promise(function(r){ im.onload=r; im.onerror=r; })); })),
                                            new Promise(function(r) { setTimeout(r, 150); })
                                        ]);
                                    }
                                    await new Promise(function(r) { requestAnimationFrame(function() { r(); }); });
                                    var doc = document.documentElement;
                                    var body = document.body;
                                    var sy = window.scrollY || window.pageYOffset || 0;
                                    var h1 = doc ? Math.max(doc.scrollHeight, doc.offsetHeight) : 0;
                                    var h2 = body ? Math.max(body.scrollHeight, body.offsetHeight, body.getBoundingClientRect().bottom + sy) : 0;
                                    var h3 = 0;
                                    var all = document.querySelectorAll('.sec-sheet, .sec-thermal, .sec-band, .sec-band > div, .kt-sheet, .thermal-wrap, table, .t-foot, .t-grand, .t-pay, .pre, body > *');
                                    for (var i = 0; i < all.length; i++) {
                                        var r = all[i].getBoundingClientRect();
                                        if (r.bottom + sy > h3) h3 = r.bottom + sy;
                                    }
                                    return Math.ceil(Math.max(h1, h2, h3, 140));
                                } catch (e) { return 0; }
                            })()";
                            string resMeasured = await wv.ExecuteScriptAsync(fastScript);
                            // ExecuteScriptAsync returns a JSON value, so quotes are trimmed
                            // before parsing. A result under 80, including the 0 from an error,
                            // leaves usedFastDom false and triggers normal navigation.
                            if (int.TryParse(resMeasured?.Trim('"'), out int fastPathH) && fastPathH >= 80)
                            {
                                measuredDocH = fastPathH;
                                usedFastDom = true;
                            }
                        }
                        catch { }
                    }

                    // This slower path also handles HTML containing scripts, which never uses
                    // document.write.
                    if (!usedFastDom)
                    {
                        wv.Height = 160;
                        var navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        EventHandler<CoreWebView2NavigationCompletedEventArgs>? onNav = null;
                        // The handler unsubscribes itself, so a view that is reused for later jobs
                        // does not pile up handlers.
                        onNav = (s, e) =>
                        {
                            wv.NavigationCompleted -= onNav;
                            navTcs.TrySetResult(e.IsSuccess);
                        };
                        wv.NavigationCompleted += onNav;
                        wv.NavigateToString(preparedHtml);

                        // A navigation that takes longer than 2.5 s or reports failure returns
                        // null. The handler is removed here too, because it never fired.
                        if (await Task.WhenAny(navTcs.Task, Task.Delay(2500)) != navTcs.Task || !(await navTcs.Task))
                        {
                            wv.NavigationCompleted -= onNav;
                            return null;
                        }

                        try
                        {
                            string jsMeasure = @"(function() {
                                window.scrollTo(0, 0);
                                if (document.documentElement) { document.documentElement.style.overflowX = 'hidden'; document.documentElement.style.overflowY = 'visible'; document.documentElement.style.height = 'auto'; document.documentElement.style.scrollbarWidth = 'none'; }
                                if (document.body) { document.body.style.overflowX = 'hidden'; document.body.style.overflowY = 'visible'; document.body.style.height = 'auto'; document.body.style.scrollbarWidth = 'none'; }
                                var doc = document.documentElement;
                                var body = document.body;
                                var sy = window.scrollY || window.pageYOffset || 0;
                                var h1 = doc ? Math.max(doc.scrollHeight, doc.offsetHeight) : 0;
                                var h2 = body ? Math.max(body.scrollHeight, body.offsetHeight, body.getBoundingClientRect().bottom + sy) : 0;
                                var h3 = 0;
                                var all = document.querySelectorAll('.sec-sheet, .sec-thermal, .sec-band, .sec-band > div, .kt-sheet, .thermal-wrap, table, .t-foot, .t-grand, .t-pay, .pre, body > *');
                                for (var i = 0; i < all.length; i++) {
                                    var r = all[i].getBoundingClientRect();
                                    if (r.bottom + sy > h3) h3 = r.bottom + sy;
                                }
                                return Math.ceil(Math.max(h1, h2, h3, 140));
                            })()";
                            string resMeasured = await wv.ExecuteScriptAsync(jsMeasure);
                            // If parsing fails, measuredDocH stays 0 and the 800 px default is
                            // used next.
                            int.TryParse(resMeasured?.Trim('"'), out measuredDocH);
                        }
                        catch { }
                    }

                    // Adds a 32 px margin and clamps the result to 160–16000. For example, a
                    // measured 1000 gives 1032, and a failed measurement of 0 gives 800, then 832.
                    int docH = measuredDocH > 80 ? measuredDocH : 800;
                    int captureH = Math.Clamp(docH + 32, 160, 16000);

                    // DevTools screenshot capture
                    try
                    {
                        // Captures at double scale unless the clip is taller than 7800 px; 8000 px
                        // gives scale 1, which limits the bitmap size.
                        int edgeScale = (captureH <= 7800) ? 2 : 1;
                        string captureParams = $"{{\"format\":\"png\",\"fromSurface\":true,\"captureBeyondViewport\":true,\"clip\":{{\"x\":0,\"y\":0,\"width\":{wPx},\"height\":{captureH},\"scale\":{edgeScale}}}}}";
                        // captureBeyondViewport lets the clip extend past the 160 px view height
                        // without resizing the control.
                        string resultJson = await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", captureParams);

                        if (!string.IsNullOrWhiteSpace(resultJson))
                        {
                            using var doc = JsonDocument.Parse(resultJson);
                            if (doc.RootElement.TryGetProperty("data", out var dataEl))
                            {
                                string b64 = dataEl.GetString();
                                if (!string.IsNullOrWhiteSpace(b64))
                                {
                                    byte[] png = Convert.FromBase64String(b64);
                                    // Results of 64 bytes or fewer are treated as unusable, and
                                    // execution falls through to the preview capture.
                                    if (png.Length > 64)
                                        return png;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The preview path can only capture what the view shows, so the view must be
                    // as tall as the content. For example, captureH 1032 gives a target of 1080.
                    int formHeightTarget = Math.Clamp(captureH + 48, 160, 32000);
                    if (_hostForm.Height < formHeightTarget + 200)
                    {
                        // The host form is grown only when it is within 200 px of the target, to
                        // at least 4200 and at most 32700 px. For example, a target of 16048 sets
                        // the form to 16448.
                        _hostForm.Height = Math.Min(32700, Math.Max(4200, formHeightTarget + 400));
                    }

                    if (wv.Height != formHeightTarget)
                    {
                        wv.Height = formHeightTarget;
                        try
                        {
                            // Polls up to 15 times, 8 ms apart, until the viewport reports the new
                            // height within 8 px, then waits one frame so the layout is painted
                            // before capture.
                            string chkScript = "new Promise(function(r){ var n=0; (function chk(){ if (window.innerHeight >= " + (formHeightTarget - 8) + " || ++n > 15) requestAnimationFrame(function(){ r(1); }); else setTimeout(chk, 8); })(); })";
                            // ExecuteScriptAsync does not wait for a Promise; Runtime.evaluate does.
                            await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = chkScript, awaitPromise = true }));
                        }
                        catch { await Task.Delay(25); }
                    }

                    using var ms = new MemoryStream();
                    // Captures the visible viewport of the resized view at its real width wPx.
                    await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                    return ms.ToArray();
                });
            }
            catch
            {
                // Any exception, including one raised on the UI thread, becomes null instead of
                // reaching the caller.
                return null;
            }
            finally
            {
                // The lock is released on every path, so a failed job cannot block later jobs on
                // the same view.
                sem.Release();
            }
        }

        /// <summary>
        /// Prints through the system print pipeline on the bill view and returns true only when
        /// WebView2 reports Succeeded. Thermal documents get a roll-sized page and a measured
        /// height; full-sheet documents keep the driver's page size.
        /// </summary>
        public async Task<bool> PrintFullPageViaDriverAsync(string printerName, string html, int rollWidthMm = 80)
        {
            // Uses a shorter 3.5 s readiness wait than rendering does.
            if (await Task.WhenAny(_readyTcs.Task, Task.Delay(3500)) != _readyTcs.Task || !(await _readyTcs.Task))
                return false;

            await _billLock.WaitAsync();
            try
            {
                return await InvokeOnUiAsync(async () =>
                {
                    if (_billWv.CoreWebView2 == null) return false;

                    // A document counts as full-sheet only if it matches IsFullSheetHtml and
                    // mentions none of the thermal markers. So HTML with "size: A4" that also
                    // contains "80mm" is still printed as thermal.
                    bool isFullSheet = IsFullSheetHtml(null, html) && 
                        !(html ?? "").Contains("sec-thermal", StringComparison.OrdinalIgnoreCase) && 
                        !(html ?? "").Contains("kt-sheet", StringComparison.OrdinalIgnoreCase) &&
                        !(html ?? "").Contains("80mm", StringComparison.OrdinalIgnoreCase) &&
                        !(html ?? "").Contains("58mm", StringComparison.OrdinalIgnoreCase);

                    bool isThermalDoc = !isFullSheet;
                    // Gives 80 only when the roll is wider than 58 mm and the HTML never mentions
                    // 58mm; otherwise 58. For example, rollWidthMm 80 with "58mm" in the HTML
                    // gives 58.
                    int effWidthMm = (rollWidthMm > 58 && !(html ?? "").Contains("58mm", StringComparison.OrdinalIgnoreCase)) ? 80 : 58;

                    // Thermal documents lay out at the same pixel widths used for rendering (200
                    // or 284); full sheets use 794×1123.
                    _billWv.Width = isThermalDoc ? (effWidthMm <= 58 ? 200 : 284) : 794;
                    _billWv.Height = isThermalDoc ? 160 : 1123;

                    string spoolHtml = html ?? "";
                    if (isThermalDoc)
                    {
                        // Sets the @page size to the roll width with auto height and zero margins,
                        // and fixes the body to the same width so the driver does not rescale the
                        // content.
                        string dynamicPageCss = $@"<style>@page {{ size: {effWidthMm}mm auto !important; margin: 0 !important; }} html, body {{ width: {effWidthMm}mm !important; height: auto !important; max-height: none !important; margin: 0 auto !important; padding: 0 !important; overflow-x: hidden !important; overflow-y: visible !important; scrollbar-width: none !important; }} ::-webkit-scrollbar {{ display: none !important; width: 0 !important; height: 0 !important; }}</style>";
                        spoolHtml = spoolHtml.Contains("</head>", StringComparison.OrdinalIgnoreCase)
                            ? spoolHtml.Replace("</head>", dynamicPageCss + "</head>", StringComparison.OrdinalIgnoreCase)
                            : dynamicPageCss + spoolHtml;
                    }

                    var navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    EventHandler<CoreWebView2NavigationCompletedEventArgs>? onNav = null;
                    onNav = (s, e) =>
                    {
                        _billWv.NavigationCompleted -= onNav;
                        navTcs.TrySetResult(e.IsSuccess);
                    };
                    _billWv.NavigationCompleted += onNav;
                    _billWv.NavigateToString(spoolHtml);

                    if (await Task.WhenAny(navTcs.Task, Task.Delay(4000)) != navTcs.Task || !(await navTcs.Task))
                    {
                        _billWv.NavigationCompleted -= onNav;
                        return false;
                    }

                    // A short pause after navigation, before the page is measured and printed.
                    await Task.Delay(25);

                    // Print settings come from the view's own environment; a blank printerName
                    // leaves the default printer in place.
                    var settings = _billWv.CoreWebView2.Environment.CreatePrintSettings();
                    if (!string.IsNullOrWhiteSpace(printerName))
                        settings.PrinterName = printerName;

                    settings.ShouldPrintHeaderAndFooter = false;
                    settings.ShouldPrintBackgrounds = true;
                    settings.MarginTop = 0;
                    settings.MarginBottom = 0;
                    settings.MarginLeft = 0;
                    settings.MarginRight = 0;

                    if (isThermalDoc)
                    {
                        try
                        {
                            // Page sizes are in inches: 3.15 in is about 80 mm and 2.28 in is
                            // about 58 mm.
                            settings.PageWidth = (effWidthMm <= 58) ? 2.28 : 3.15;
                            // Same measurement as in rendering, but with a 160 px floor and
                            // without the scroll reset or style changes.
                            string resMeasured = await _billWv.ExecuteScriptAsync(@"(function() {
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
                            if (int.TryParse(resMeasured?.Trim('"'), out int mH) && mH > 80)
                            {
                                // Converts CSS pixels to inches at 96 per inch, adds 0.22 in, and
                                // clamps to 1.8–320. For example, 960 px becomes 10.22 in and 100
                                // px becomes 1.8 in. When measurement fails, the driver's default
                                // height is kept.
                                settings.PageHeight = Math.Clamp((mH / 96.0) + 0.22, 1.8, 320.0);
                            }
                        }
                        catch { }
                    }

                    var status = await _billWv.CoreWebView2.PrintAsync(settings);
                    return status == CoreWebView2PrintStatus.Succeeded;
                });
            }
            catch
            {
                return false;
            }
            finally
            {
                _billLock.Release();
            }
        }

        /// <summary>
        /// Safe to call twice. The form is closed on its own thread when called from elsewhere,
        /// then the views, form and locks are disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (!_hostForm.IsDisposed)
                {
                    // Close must run on the thread that owns the form, so calls from other threads
                    // go through Invoke.
                    if (_hostForm.InvokeRequired)
                        _hostForm.Invoke(new Action(() => _hostForm.Close()));
                    else
                        _hostForm.Close();
                }
            }
            catch { }

            // Disposing the locks while a job still holds one would make its Release throw inside
            // that job.
            _billWv.Dispose();
            _kotWv.Dispose();
            _hostForm.Dispose();
            _billLock.Dispose();
            _kotLock.Dispose();
        }

        /// <summary>
        /// A borderless window that is never activated and is placed off-screen, where the browser
        /// views can lay out and paint without appearing to the user.
        /// </summary>
        private sealed class OffscreenHostForm : Form
        {
            /// <summary>
            /// Show() then does not steal focus from the application's visible windows.
            /// </summary>
            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x08000080; // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                    return cp;
                }
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct POINT
            {
                public int x;
                public int y;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct MINMAXINFO
            {
                public POINT ptReserved;
                public POINT ptMaxSize;
                public POINT ptMaxPosition;
                public POINT ptMinTrackSize;
                public POINT ptMaxTrackSize;
            }

            private const int WM_GETMINMAXINFO = 0x0024;

            /// <summary>
            /// Lets Windows fill in the default limits first, then raises the maximum window and
            /// tracking sizes so large Height values are not cut back to the screen size.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WM_GETMINMAXINFO)
                {
                    try
                    {
                        var mmi = Marshal.PtrToStructure<MINMAXINFO>(m.LParam);
                        mmi.ptMaxTrackSize.x = 32767; // Allow window sizes up to 32,767px
                        mmi.ptMaxTrackSize.y = 32767;
                        mmi.ptMaxSize.x = 32767;
                        mmi.ptMaxSize.y = 32767;
                        // Writes the edited structure back into the message's buffer so Windows
                        // reads the new limits.
                        Marshal.StructureToPtr(mmi, m.LParam, true);
                    }
                    catch { }
                }
            }

            public OffscreenHostForm()
            {
                Text = "TormeVo_RasterHost";
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                // The window stays far outside any visible monitor area while still being shown,
                // so WebView2 keeps rendering.
                Location = new Point(-32000, -32000);
                // The starting size is already tall enough for most receipts; RenderHtmlToPngAsync
                // grows it only for longer ones.
                Size = new Size(920, 4200);
            }
        }
    }
}
