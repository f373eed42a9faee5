/*
 * Renders receipt HTML to PNG in a hidden WebView2 and prints it. The PNG is converted to an
 * ESC/POS raster for network or local thermal printers, with Windows driver printing as the
 * fallback. ExecutePrintJobInBackgroundAsync routes each job: forward to the print manager, else
 * TCP, else the local spooler raw or raster, else the driver. The rest of the partial class
 * refreshes license, branch and next-invoice labels off the UI thread and opens the database setup
 * dialog. It also opens, moves or closes the customer display window on a second monitor from a
 * JSON file under LocalApplicationData, or from the screen count when the file is absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KsaRestaurantPos.Wpf.Services.Database;
using KsaRestaurantPos.Wpf.Services.License;
using KsaRestaurantPos.Wpf.Services.Hardware;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace KsaRestaurantPos.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the PNG of the rendered HTML, or null when no WebView is ready, navigation fails
        /// or times out, or an exception occurs. Callers treat null or empty as a failed print. The
        /// first capture tries the DevTools full-page screenshot, and the viewport preview capture
        /// is the fallback.
        /// </summary>
        private async Task<byte[]?> RenderHtmlToPngBytesAsync(string html, int cssWidth = 280)
        {
            // WebView2 controls can only be used on their UI thread, so calls from other threads
            // re-enter through the dispatcher. Unwrap flattens the nested Task<Task<byte[]?>> into
            // the inner result.
            if (!Dispatcher.CheckAccess())
                return await Dispatcher.InvokeAsync(() => RenderHtmlToPngBytesAsync(html, cssWidth)).Task.Unwrap();

            // Both hidden WebViews are resized and rewritten per job, so renders are serialized on
            // _netRenderLock. Every exit path, including the early null returns, reaches the
            // Release in finally.
            await _netRenderLock.WaitAsync();
            try
            {
                // Prefers SilentNetworkPrintWebView once its CoreWebView2 is initialized,
                // otherwise uses SilentPrintWebView.
                WebView2 targetWebView = (SilentNetworkPrintWebView?.CoreWebView2 != null)
                    ? SilentNetworkPrintWebView
                    : SilentPrintWebView;

                // Neither WebView is initialized yet, so there is no surface to render on; null
                // tells the caller the print failed.
                if (targetWebView?.CoreWebView2 == null) return null;

                // CSS canvas width: narrow rolls keep the requested width, everything else renders at 284px.
                var wPx = (cssWidth > 120 && cssWidth <= 220) ? cssWidth : 284;

                // Inject a persistent hard layout lock into the head so the content column
                // is strictly confined to the roll width limit.
                var zeroScrollbarCss = "<style id=\"anti-scrollbar-css\">" +
                    $"html, body {{ margin: 0 !important; padding: 0 !important; width: {wPx}px !important; max-width: {wPx}px !important; height: auto !important; min-height: 0 !important; max-height: none !important; background: #fff !important; overflow-x: hidden !important; overflow-y: visible !important; scrollbar-width: none !important; -ms-overflow-style: none !important; }}" +
                    "::-webkit-scrollbar { display: none !important; width: 0 !important; height: 0 !important; }" +
                    $".sec-sheet, .sec-thermal {{ max-width: {wPx}px !important; height: auto !important; max-height: none !important; margin: 0 auto !important; padding: 0 !important; zoom: 1 !important; overflow: visible !important; }}" +
                    $".kt-sheet, .thermal-wrap {{ width: {wPx}px !important; max-width: {wPx}px !important; height: auto !important; max-height: none !important; margin: 0 !important; padding: 2px 6px !important; box-sizing: border-box !important; overflow-x: hidden !important; overflow-y: visible !important; }}" +
                    ".kt-boundary-guide, .kt-cut-guide, .no-print { display: none !important; }</style>";

                // Strip remote font/stylesheet links so the hidden WebView2 does not wait on network fetches.
                string cleanHtml = Regex.Replace(html ?? "", "<link\\b[^>]*href\\s*=\\s*[\"']https?://[^>]*>", "", RegexOptions.IgnoreCase);
                // Also drops CSS @import url(...) rules that point at http or https, with or
                // without quotes and the trailing semicolon.
                cleanHtml = Regex.Replace(cleanHtml, "@import\\s+url\\(\\s*[\"']?https?://[^)]+\\)\\s*;?", "", RegexOptions.IgnoreCase);

                // The lock stylesheet goes just before a case-insensitive </head>, so it follows
                // the page's own head styles. For a fragment with no head, it is prepended
                // instead.
                string finalHtml = cleanHtml.Contains("</head>", StringComparison.OrdinalIgnoreCase)
                    ? cleanHtml.Replace("</head>", zeroScrollbarCss + "</head>", StringComparison.OrdinalIgnoreCase)
                    : zeroScrollbarCss + cleanHtml;

                targetWebView.Width = wPx;
                targetWebView.Height = 160;

                // Fast path: write the document into the already-loaded page instead of navigating.
                bool renderedFast = false;
                // Zero means the height is unknown; only values above 80 from either measuring
                // script replace it.
                int measuredDocH = 0;
                try
                {
                    // Serializing the HTML as a JSON string yields a correctly escaped JavaScript
                    // string literal to pass to document.write.
                    var writeJson = System.Text.Json.JsonSerializer.Serialize(finalHtml);
                    // The script writes the document in place. It waits at most 40 ms for fonts,
                    // at most 150 ms for images (load errors are ignored), then one animation
                    // frame. It returns the largest of the root height, the body height and the
                    // lowest bottom edge of known receipt blocks, rounded up, and never less than
                    // 140. On any script error it returns -1.
                    var writeScript =
                        "(async function() {" +
                        "  try {" +
                        "    window.scrollTo(0, 0);" +
                        "    document.open();" +
                        "    document.write(" + writeJson + ");" +
                        "    document.close();" +
                        "    if (document.fonts && document.fonts.ready) {" +
                        "      await Promise.race([document.fonts.ready, new Promise(function(r){ setTimeout(r, 40); })]);" +
                        "    }" +
                        "    var imgs = Array.prototype.slice.call(document.images || []);" +
                        "    if (imgs.length) {" +
                        "      await Promise.race([" +
                        "        Promise.all(imgs.map(function(im) { return im.complete ? Promise.resolve() : (im.decode ? im.decode().catch(function(){}) : new Promise(function(r){ im.onload=r; im.onerror=r; })); })), " +
                        "        new Promise(function(r) { setTimeout(r, 150); })" +
                        "      ]);" +
                        "    }" +
                        "    await new Promise(function(r){ requestAnimationFrame(function(){ r(); }); });" +
                        "    var doc = document.documentElement;" +
                        "    var body = document.body;" +
                        "    if (doc) { doc.style.overflowX = 'hidden'; doc.style.overflowY = 'visible'; doc.style.height = 'auto'; doc.style.scrollbarWidth = 'none'; }" +
                        "    if (body) { body.style.overflowX = 'hidden'; body.style.overflowY = 'visible'; body.style.height = 'auto'; body.style.scrollbarWidth = 'none'; }" +
                        "    var sy = window.scrollY || window.pageYOffset || 0;" +
                        "    var h1 = doc ? Math.max(doc.scrollHeight, doc.offsetHeight) : 0;" +
                        "    var h2 = body ? Math.max(body.scrollHeight, body.offsetHeight, body.getBoundingClientRect().bottom + sy) : 0;" +
                        "    var h3 = 0;" +
                        "    var all = document.querySelectorAll('.sec-sheet, .sec-thermal, .sec-band, .sec-band > div, .kt-sheet, .thermal-wrap, table, .t-foot, .t-grand, .t-pay, .pre, body > *');" +
                        "    for (var i = 0; i < all.length; i++) {" +
                        "      var r = all[i].getBoundingClientRect();" +
                        "      if (r.bottom + sy > h3) h3 = r.bottom + sy;" +
                        "    }" +
                        "    return Math.ceil(Math.max(h1, h2, h3, 140));" +
                        "  } catch (e) { return -1; }" +
                        "})()";
                    // ExecuteScriptAsync returns the script result as JSON text, so quotes are
                    // trimmed before parsing.
                    var fastJson = await targetWebView.ExecuteScriptAsync(writeScript);
                    var fastClean = fastJson?.Trim('"');
                    // Results of 80 or less, including -1 and anything non-numeric, leave
                    // renderedFast false and trigger the navigation path below.
                    if (int.TryParse(fastClean, out int fh) && fh > 80)
                    {
                        measuredDocH = fh;
                        renderedFast = true;
                    }
                }
                catch { }

                // Slow path: a full NavigateToString of the same HTML, gated on
                // NavigationCompleted with a 3.5 second limit.
                if (!renderedFast)
                {
                    var tcs = new TaskCompletionSource<bool>();
                    // A named local handler lets this job detach exactly its own subscription. The
                    // WebView is reused, so a leftover handler would fire for later jobs.
                    void OnNavCompleted(object? s, CoreWebView2NavigationCompletedEventArgs args)
                    {
                        // Records whether the navigation succeeded; the IsCompleted check keeps
                        // later events from touching a finished source.
                        if (!tcs.Task.IsCompleted) tcs.TrySetResult(args.IsSuccess);
                    }
                    targetWebView.NavigationCompleted += OnNavCompleted;
                    targetWebView.NavigateToString(finalHtml);

                    // Compares the winner of the race with the navigation task: true means
                    // navigation finished first, false means the 3500 ms delay won.
                    var completed = await Task.WhenAny(tcs.Task, Task.Delay(3500)) == tcs.Task;
                    if (completed)
                    {
                        // A navigation that finished but failed turns completed back to false.
                        completed = await tcs.Task;
                    }

                    // Detached before either outcome is handled, so a timed-out navigation cannot
                    // complete this job's source later.
                    targetWebView.NavigationCompleted -= OnNavCompleted;
                    // Timeout or failed navigation: returns null without capturing. The finally
                    // block still releases the render lock.
                    if (!completed)
                    {
                        return null;
                    }

                    try
                    {
                        // Same measurement as the fast path, without the font and image waits,
                        // because navigation has already completed.
                        var measureScript =
                            "(function() {" +
                            "  window.scrollTo(0, 0);" +
                            "  var doc = document.documentElement;" +
                            "  var body = document.body;" +
                            "  if (doc) { doc.style.overflowX = 'hidden'; doc.style.overflowY = 'visible'; doc.style.height = 'auto'; doc.style.scrollbarWidth = 'none'; }" +
                            "  if (body) { body.style.overflowX = 'hidden'; body.style.overflowY = 'visible'; body.style.height = 'auto'; body.style.scrollbarWidth = 'none'; }" +
                            "  var sy = window.scrollY || window.pageYOffset || 0;" +
                            "  var h1 = doc ? Math.max(doc.scrollHeight, doc.offsetHeight) : 0;" +
                            "  var h2 = body ? Math.max(body.scrollHeight, body.offsetHeight, body.getBoundingClientRect().bottom + sy) : 0;" +
                            "  var h3 = 0;" +
                            "  var all = document.querySelectorAll('.sec-sheet, .sec-thermal, .sec-band, .sec-band > div, .kt-sheet, .thermal-wrap, table, .t-foot, .t-grand, .t-pay, .pre, body > *');" +
                            "  for (var i = 0; i < all.length; i++) {" +
                            "    var r = all[i].getBoundingClientRect();" +
                            "    if (r.bottom + sy > h3) h3 = r.bottom + sy;" +
                            "  }" +
                            "  return Math.ceil(Math.max(h1, h2, h3, 140));" +
                            "})()";
                        var docHeightJson = await targetWebView.ExecuteScriptAsync(measureScript);
                        var cleanStr = docHeightJson?.Trim('"');
                        // A measurement failure leaves measuredDocH at 0, so the 800 px default
                        // below applies.
                        if (int.TryParse(cleanStr, out int h) && h > 80)
                        {
                            measuredDocH = h;
                        }
                    }
                    catch { }
                }

                // Capture height: measured document height (800 when unknown) plus a small margin.
                int captureH = Math.Clamp((measuredDocH > 80 ? measuredDocH : 800) + 32, 160, 16000);

                // Prefer native full-document capture (Page.captureScreenshot, captureBeyondViewport=true).
                try
                {
                    // Pages up to 7800 CSS px are captured at scale 2, taller ones at scale 1. For
                    // example, a 1032 px capture at 284 px width gives about 568 by 2064 pixels.
                    int deviceScale = captureH <= 7800 ? 2 : 1;
                    // The clip starts at the page origin and spans the canvas width and captureH.
                    // With captureBeyondViewport, content below the 160 px tall control is still
                    // included.
                    var ccParams =
                        "{\"format\":\"png\",\"fromSurface\":true,\"captureBeyondViewport\":true," +
                        "\"clip\":{\"x\":0,\"y\":0,\"width\":" + wPx + ",\"height\":" + captureH +
                        ",\"scale\":" + deviceScale + "}}";
                    // The DevTools Page.captureScreenshot response is JSON whose "data" property
                    // holds the base64 PNG.
                    var ccJson = await targetWebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", ccParams);
                    if (!string.IsNullOrWhiteSpace(ccJson))
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(ccJson);
                        if (doc.RootElement.TryGetProperty("data", out var dataEl))
                        {
                            var b64 = dataEl.GetString();
                            if (!string.IsNullOrWhiteSpace(b64))
                            {
                                var pb = Convert.FromBase64String(b64);
                                // Results of 64 bytes or fewer are not treated as an image;
                                // execution falls through to the preview capture.
                                if (pb.Length > 64) return pb;
                            }
                        }
                    }
                }
                catch (Exception ccex)
                {
                    // Failure is only logged; the preview-capture fallback below still runs.
                    System.Diagnostics.Debug.WriteLine($"CDP captureScreenshot failed: {ccex.Message}");
                }

                // Legacy fallback when CDP path is unavailable — resize host surface and CapturePreview.
                int capturedSurfH = Math.Clamp(captureH + 48, 160, 32000);
                // Resizes only when the height differs by more than 4 px, skipping the layout wait
                // when the surface already fits. For example, captureH 832 gives a surface of 880.
                if (Math.Abs(targetWebView.Height - capturedSurfH) > 4)
                {
                    targetWebView.Height = capturedSurfH;
                    try
                    {
                        // Polls every 8 ms until the viewport is within 8 px of the new height or
                        // 15 checks have passed, then waits one animation frame so the resized
                        // layout is painted before capture.
                        var waitScript =
                            "new Promise(function(r){ var n=0; " +
                            "(function chk(){ " +
                            "  if (window.innerHeight >= " + (capturedSurfH - 8) + " || ++n > 15) requestAnimationFrame(function(){ r(1); }); " +
                            "  else setTimeout(chk, 8);" +
                            "})();" +
                            "});";
                        await targetWebView.ExecuteScriptAsync(waitScript);
                    }
                    catch { await Task.Delay(25); }
                }

                using var ms = new System.IO.MemoryStream();
                // CapturePreviewAsync captures only the visible viewport. That is why the control
                // was first grown to the document height.
                await targetWebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                // Any render error is logged and reported as null, and the lock is still released.
                System.Diagnostics.Debug.WriteLine($"Silent Render Exception: {ex.Message}");
                return null;
            }
            finally { _netRenderLock.Release(); }
        }

        /// <summary>
        /// Prints an HTML template fully off-screen to a network printer via direct TCP socket without ANY desktop dialog popups.
        /// </summary>
        private async Task<bool> PrintHtmlToNetworkPrinterAsync(string ipAddress, int port, string html, int rollWidthMm = 80, int copies = 1)
        {
            // Returns true when at least one copy was sent. It returns false if rendering, raster
            // conversion or every send fails, or if anything throws.
            try
            {
                // Physical thermal head dot count: 80mm -> 576 dots, 58mm -> 384 dots.
                int cssW = rollWidthMm <= 58 ? 200 : 280;
                // The 58 mm roll pairs a 200 CSS px render with 384 dots, and other widths pair
                // 280 with 576. The renderer keeps 200, but 280 falls outside its range, so 80 mm
                // pages render at 284 CSS px.
                int dotsW = rollWidthMm <= 58 ? 384 : 576;
                var pngBytes = await RenderHtmlToPngBytesAsync(html, cssW);
                if (pngBytes == null || pngBytes.Length == 0) return false;

                // Copies are clamped to 1 through 10; for example, 0 becomes 1 and 25 becomes 10.
                int count = Math.Clamp(copies, 1, 10);
                // Raster conversion and socket sends run on the thread pool so the UI thread is
                // not blocked. The raster is built once and resent for each copy.
                return await Task.Run(() =>
                {
                    using var ms = new System.IO.MemoryStream(pngBytes);
                    var rawBytes = PrinterService.ConvertPngStreamToEscPosRaster(ms, dotsW);
                    if (rawBytes == null || rawBytes.Length == 0) return false;
                    bool any = false;
                    for (int c = 0; c < count; c++)
                        if (PrinterService.SendBytesToNetworkPrinter(ipAddress, port, rawBytes)) any = true;
                    return any;
                });
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prints to USB/Serial thermal (80mm or 58mm) without the Windows driver dialog.
        /// Uses the same HTML → PNG → ESC/POS raster path as network printers.
        /// </summary>
        private async Task<bool> PrintHtmlToLocalThermalRasterAsync(string printerName, string html, int rollWidthMm = 80, int copies = 1)
        {
            try
            {
                // A printer name containing "58" selects the narrow layout even when rollWidthMm
                // is 80, so the render width and dot width both follow the name.
                int cssW = rollWidthMm <= 58 || printerName.Contains("58", StringComparison.OrdinalIgnoreCase)
                    ? 200
                    : 280;
                // The dot width is derived from the chosen CSS width: 200 gives 384 dots, 280
                // gives 576.
                int dotsW = cssW <= 200 ? 384 : 576;
                var pngBytes = await RenderHtmlToPngBytesAsync(html, cssW);
                if (pngBytes == null || pngBytes.Length == 0) return false;

                int count = Math.Clamp(copies, 1, 10);
                return await Task.Run(() =>
                {
                    using var ms = new System.IO.MemoryStream(pngBytes);
                    var rawBytes = PrinterService.ConvertPngStreamToEscPosRaster(ms, dotsW);
                    if (rawBytes == null || rawBytes.Length == 0) return false;
                    bool any = false;
                    for (int c = 0; c < count; c++)
                    {
                        // If the first copy fails, the method returns false so the caller falls
                        // back to driver printing. After one success, later failures are ignored
                        // and the result stays true.
                        if (PrinterService.SendBytesToPrinter(printerName, rawBytes))
                            any = true;
                        else if (c == 0)
                            return false; // first copy failed — fall back to driver print
                    }
                    return any;
                });
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Routes one print job and never throws: errors are only logged. Speed modes
        /// "windows_driver" and "raw_escpos" force a path, and any other value leaves the choice to
        /// the printer, the content and forceDriver. Copies are clamped to 1 through 10 once here.
        /// </summary>
        private async Task ExecutePrintJobInBackgroundAsync(string pName, string? netIp, int netPort, byte[]? rawBytes, bool isRaw, bool hasHtml, string? htmlContent, string? textFallback, int copies = 1, int rollWidthMm = 80, bool forceDriver = false, string paperSize = "", string? rawJobJson = null, string printSpeedMode = "fast_raster")
        {
            int copyCount = System.Math.Clamp(copies, 1, 10);
            bool explicitWinDriver = string.Equals(printSpeedMode, "windows_driver", StringComparison.OrdinalIgnoreCase);
            bool explicitRawEscPos = string.Equals(printSpeedMode, "raw_escpos", StringComparison.OrdinalIgnoreCase);

            try
            {
                // Forward the raw job to the print manager when one is supplied
                if (!string.IsNullOrWhiteSpace(rawJobJson))
                {
                    // When the print manager accepts the job, nothing is printed locally.
                    // Otherwise routing continues with the locally supplied data.
                    bool forwarded = await TryForwardToPrintManagerAsync("/api/print", rawJobJson);
                    if (forwarded) return;
                }

                // 1. Direct TCP Socket Stream or Explicit RAW ESC/POS: Silent, instantaneous, streams directly
                //    HTML jobs are rendered to a raster unless RAW is explicitly requested
                if (!string.IsNullOrWhiteSpace(netIp))
                {
                    // Network path: raw bytes are sent when RAW is forced or there is no HTML. If
                    // no raw bytes were supplied, control falls through to HTML rendering when
                    // HTML exists. textFallback is never used for network printers.
                    if (explicitRawEscPos || !hasHtml)
                    {
                        if (rawBytes != null && rawBytes.Length > 0)
                        {
                            await Task.Run(() =>
                            {
                                // Send results are ignored here; every copy is attempted.
                                for (int c = 0; c < copyCount; c++)
                                    PrinterService.SendBytesToNetworkPrinter(netIp, netPort, rawBytes);
                            });
                            return;
                        }
                    }

                    // HTML always goes through the render-and-raster path for network printers;
                    // its boolean result is not used.
                    if (hasHtml)
                    {
                        await PrintHtmlToNetworkPrinterAsync(netIp, netPort, htmlContent!, rollWidthMm, copyCount);
                        return;
                    }
                }
                else
                {
                    // The resolved thermal queue name is used when one is returned; otherwise the
                    // configured name is used unchanged.
                    var resolvedThermalName = PrinterService.ResolveThermalPrinterName(pName);
                    var effectivePrinter = !string.IsNullOrWhiteSpace(resolvedThermalName) ? resolvedThermalName : pName;

                    // 2. Local RAW thermal printing: Pass raw ESC/POS bytes directly to local spooler
                    if (explicitRawEscPos || (!forceDriver && !hasHtml))
                    {
                        // With no raw bytes this step is skipped, and HTML or the text fallback
                        // below is tried instead.
                        if (rawBytes != null && rawBytes.Length > 0)
                        {
                            await Task.Run(() =>
                            {
                                for (int c = 0; c < copyCount; c++)
                                    PrinterService.SendBytesToPrinter(effectivePrinter, rawBytes);
                            });
                            return;
                        }
                    }

                    // 3. HTML → PNG → ESC/POS raster (same engine as LAN printers), with Windows Driver fallback
                    if (hasHtml)
                    {
                        // The driver path is used for the windows_driver mode, for virtual or
                        // document printers, or for full-sheet HTML on a printer whose name does
                        // not look like a thermal one. Everything else tries the raster path
                        // first.
                        bool isDocPrinter = IsVirtualOrDocumentPrinter(pName) || IsVirtualOrDocumentPrinter(effectivePrinter);
                        bool useWinDrv = explicitWinDriver || isDocPrinter || (IsFullSheetHtml(paperSize, htmlContent) && !LooksLikeThermalPrinterName(effectivePrinter));

                        bool rasterOk = false;
                        // A blank printer name skips the raster attempt, which leaves rasterOk
                        // false and sends the job to the driver path.
                        if (!useWinDrv && !string.IsNullOrWhiteSpace(effectivePrinter))
                        {
                            rasterOk = await PrintHtmlToLocalThermalRasterAsync(effectivePrinter, htmlContent!, rollWidthMm, copyCount);
                        }

                        // Driver fallback prints one copy per loop pass, awaited in order. After a
                        // successful raster print the method just ends.
                        if (!rasterOk)
                        {
                            for (int c = 0; c < copyCount; c++)
                                await PrintHtmlAsync(effectivePrinter, htmlContent!, rollWidthMm);
                            return;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(textFallback))
                    {
                        // Plain text receipt: print directly to the resolved thermal queue
                        await Task.Run(() =>
                        {
                            // Plain text is handed to PrinterService.PrintReceipt once per copy on
                            // the thread pool.
                            for (int c = 0; c < copyCount; c++)
                                PrinterService.PrintReceipt(effectivePrinter, textFallback);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Background jobs have no caller to report to, so failures only reach the debug
                // output.
                System.Diagnostics.Debug.WriteLine($"Background print error: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches the window between the web POS view and the design-time form grid; the button
        /// text always names the view the next click will show.
        /// </summary>
        private void BtnToggleDevForms_Click(object sender, RoutedEventArgs e)
        {
            _isDevMode = !_isDevMode;
            if (_isDevMode)
            {
                PosWebView.Visibility = Visibility.Collapsed;
                // The silent print views are native windows drawn over WPF content, so they go with the till.
                SilentPrintWebView.Visibility = SilentNetworkPrintWebView.Visibility = Visibility.Hidden;
                DevFormsGrid.Visibility = Visibility.Visible;
                btnToggleDev.Content = "🍔 FenroDex Screen";
            }
            else
            {
                DevFormsGrid.Visibility = Visibility.Collapsed;
                PosWebView.Visibility = Visibility.Visible;
                SilentPrintWebView.Visibility = SilentNetworkPrintWebView.Visibility = Visibility.Visible;
                btnToggleDev.Content = "📐 Dev XAML Views";
            }
        }

        /// <summary>
        /// Clicking the database status indicator opens the same setup dialog as the toolbar
        /// button.
        /// </summary>
        private void DbStatus_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenDatabaseSetup();
        }

        private void BtnDbConfig_Click(object sender, RoutedEventArgs e)
        {
            OpenDatabaseSetup();
        }

        /// <summary>
        /// Fire-and-forget: the discarded task catches its own exceptions, so callers can use this
        /// from any UI handler without awaiting.
        /// </summary>
        public void UpdateTitleAndStatus()
        {
            _ = RefreshTitleAndStatusInBackgroundAsync();
        }

        /// <summary>
        /// License, invoice and branch queries run together on the thread pool. Only the label
        /// updates return to the dispatcher, and every failure is swallowed.
        /// </summary>
        private async Task RefreshTitleAndStatusInBackgroundAsync()
        {
            try
            {
                var (lic, nextInv, branchName) = await Task.Run(() =>
                {
                    var l = _licenseService.CheckLicense(_dbService);
                    var n = _dbService.GetNextInvoiceNumber();
                    var b = _dbService.GetActiveBranchName();
                    return (l, n, b);
                });

                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // The mode label from the license result wins; the service's display label
                        // fills in when it is blank.
                        var label = !string.IsNullOrWhiteSpace(lic.ModeLabel)
                            ? lic.ModeLabel
                            : _licenseService.GetModeDisplayLabel();
                        var appTitleStr = "FenroDex " + label;
                        if (txtAppModeTag != null) txtAppModeTag.Text = appTitleStr;

                        if (!lic.Valid)
                        {
                            Title = appTitleStr + " - Trial Expired (" + lic.Reason + ")";
                            // Only the reason "TRIAL_EXPIRED_INVOICES" selects the invoice-limit
                            // message; any other invalid reason shows the day-limit message.
                            txtLicenseStatus.Text = lic.Reason == "TRIAL_EXPIRED_INVOICES" ? $"Trial Expired ({lic.MaxInvoices} Invoices Reached)" : "Trial Expired (15 Days Ended)";
                            txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                        }
                        else if (lic.Trial)
                        {
                            Title = $"{appTitleStr} - 15-Day Trial ({lic.DaysLeft} days left | {lic.InvoicesUsed}/{lic.MaxInvoices} invoices)";
                            txtLicenseStatus.Text = $"Trial ({lic.DaysLeft}d left | {lic.InvoicesUsed}/{lic.MaxInvoices} inv)";
                            txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                        }
                        else
                        {
                            Title = appTitleStr + " - Licensed";
                            txtLicenseStatus.Text = "Licensed (Lifetime)";
                            txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                        }

                        // Update active branch and next invoice labels
                        if (!string.IsNullOrEmpty(branchName))
                        {
                            // Outside restaurant mode the dining branch is shown as Main Branch
                            if (branchName.Equals("Main Dining POS", System.StringComparison.OrdinalIgnoreCase) &&
                                !label.Contains("Restaurant", System.StringComparison.OrdinalIgnoreCase))
                            {
                                branchName = "Main Branch";
                            }
                            // A null or empty branch name leaves the previous label in place, and
                            // the same holds for the invoice number below.
                            txtActiveBranch.Text = branchName;
                        }
                        // Shows the next invoice number read in the background task above.
                        if (!string.IsNullOrEmpty(nextInv)) txtNextInvoice.Text = nextInv;
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// An async void handler: all exceptions, including those after the awaits, are caught here
        /// and shown in a message box, because none could reach a caller.
        /// </summary>
        private async void OpenDatabaseSetup()
        {
            try
            {
                var dialog = new Views.DatabaseSetupWindow(_dbService.Config, _dbService)
                {
                    Owner = this
                };

                // Modal dialog; a cancelled or closed dialog changes nothing.
                if (dialog.ShowDialog() == true)
                {
                    // Skip reinitialization when the dialog already synced during save.
                    if (!dialog.DidSyncDuringDialog)
                    {
                        // Reconnects with the saved config but skips schema creation
                        // (ensureSchema: false).
                        _dbService.Reinitialize(dialog.Config, ensureSchema: false);

                        // Also sync with AWS Lambda if enabled
                        if (dialog.Config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(dialog.Config.AwsLambdaUrl))
                        {
                            // ResetLocalRequested is passed as both the second and third argument;
                            // the sync is awaited before the page reload below.
                            await _dbService.SyncWithAwsLambdaAsync(true, dialog.ResetLocalRequested, dialog.ResetLocalRequested);
                        }
                    }

                    // Relabels the title and status bar from the newly configured database.
                    UpdateTitleAndStatus();

                    // Clear cached cloud flags and the offline store, then reload the page.
                    if (PosWebView?.CoreWebView2 != null)
                    {
                        // Removes two cached localStorage flags and clears the page's offline
                        // store when it exposes clearAll. The page reloads whether clearing
                        // succeeds or fails, and also when there is no store.
                        await PosWebView.CoreWebView2.ExecuteScriptAsync(
                            "try { if (window.localStorage) { window.localStorage.removeItem('zalrevo.cloudActive'); window.localStorage.removeItem('zalrevo.cloudMode'); } } catch(e){} " +
                            "if (window.zalrevoOfflineStore && typeof window.zalrevoOfflineStore.clearAll === 'function') { window.zalrevoOfflineStore.clearAll().then(function(){ window.location.reload(); }).catch(function(){ window.location.reload(); }); } else { window.location.reload(); }"
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open database setup: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==========================================
        // DUAL-MONITOR CUSTOMER DISPLAY HELPERS
        // ==========================================
        private static string GetCustomerDisplayConfigPath()
        {
            // The folder is created on every call, so the save and load helpers never fail on a
            // missing directory.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = System.IO.Path.Combine(appData, "FenroDexRestaurant");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "customer_display_cfg.json");
        }

        private static void SaveCustomerDisplayConfigRaw(string json)
        {
            try
            {
                var configPath = GetCustomerDisplayConfigPath();
                // Overwrites the whole file with the given JSON as-is; write errors are silently
                // dropped.
                System.IO.File.WriteAllText(configPath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns either a cloned JsonElement of the saved file or an anonymous default object.
        /// Clone is needed because the JsonDocument is disposed on return.
        /// </summary>
        private static object LoadCustomerDisplayConfig()
        {
            try
            {
                var configPath = GetCustomerDisplayConfigPath();
                if (System.IO.File.Exists(configPath))
                {
                    var json = System.IO.File.ReadAllText(configPath, System.Text.Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        using var doc = JsonDocument.Parse(json);
                        return doc.RootElement.Clone();
                    }
                }
            }
            catch (Exception) { }

            // Smart default evaluator: Check if a secondary monitor is physically attached!
            try
            {
                // Reached when the file is missing, empty or unparsable. With two or more screens,
                // the default is an extended display on the secondary screen.
                var screens = ScreenHelper.GetScreens();
                if (screens.Count > 1)
                {
                    // Takes the first non-primary screen, or the second entry if every screen
                    // reports primary.
                    var secondary = screens.FirstOrDefault(s => !s.IsPrimary) ?? screens[1];
                    return new
                    {
                        type = "extended",
                        autoOpen = true,
                        displayId = secondary.DeviceName,
                        welcomeTitle = "Welcome to our store!",
                        welcomeSubtitle = "Items will appear here as scanned",
                        tagline = "Thank you for shopping with us.",
                        showScale = true
                    };
                }
            }
            catch { }

            // With one screen, or if screen enumeration throws, the display is off and does not
            // auto-open.
            return new { type = "none", autoOpen = false };
        }

        private async Task AutoLaunchCustomerDisplayAsync()
        {
            try
            {
                // Waits 1.5 seconds before deciding, so other startup windows are already shown.
                await Task.Delay(1500); // Delay slightly to let windows settle on startup
                var configPath = GetCustomerDisplayConfigPath();
                bool shouldOpen = false;
                string? targetId = null;

                if (System.IO.File.Exists(configPath))
                {
                    try
                    {
                        var json = await System.IO.File.ReadAllTextAsync(configPath);
                        using var doc = JsonDocument.Parse(json);
                        var type = doc.RootElement.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? "" : "";
                        // A missing autoOpen counts as true. A non-boolean value makes GetBoolean
                        // throw, which the inner catch turns into not opening.
                        var autoOpen = !doc.RootElement.TryGetProperty("autoOpen", out var aEl) || aEl.GetBoolean();
                        if (doc.RootElement.TryGetProperty("displayId", out var dId)) targetId = dId.GetString();

                        // Only type "extended" with autoOpen opens the window. displayId may still
                        // be null, and it is passed through unchanged.
                        if (type.Equals("extended", StringComparison.OrdinalIgnoreCase) && autoOpen)
                        {
                            shouldOpen = true;
                        }
                    }
                    catch { }
                }
                else
                {
                    // Smart default evaluator: Check if screen count is greater than 1
                    var screens = ScreenHelper.GetScreens();
                    if (screens.Count > 1)
                    {
                        shouldOpen = true;
                        targetId = screens.FirstOrDefault(s => !s.IsPrimary)?.DeviceName;
                    }
                }

                // The _secondaryWindow check keeps repeated launches, such as display-change
                // events, from opening a second window.
                if (shouldOpen && _secondaryWindow == null)
                {
                    // Dispatcher.Invoke ensures the window is created on the UI thread.
                    Dispatcher.Invoke(() => OpenSecondaryCustomerDisplayWindow(targetId));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles monitor changes. After a 1 second wait it moves and maximizes an open customer
        /// window onto the secondary screen, launches one if none is open, or closes it when only
        /// one screen remains.
        /// </summary>
        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            try
            {
                // The async lambda lets the delay run without blocking; the window is then
                // adjusted on the UI thread.
                Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(1000); // Allow hardware bus enumeration to stabilize
                    var screens = ScreenHelper.GetScreens();

                    if (screens.Count > 1)
                    {
                        if (_secondaryWindow != null)
                        {
                            var target = screens.FirstOrDefault(s => !s.IsPrimary) ?? screens[1];
                            // The window is restored so that the new bounds, in WPF units, move it.
                            var area = ToWpfUnits(target);
                            _secondaryWindow.WindowState = WindowState.Normal;
                            _secondaryWindow.Left = area.Left;
                            _secondaryWindow.Top = area.Top;
                            _secondaryWindow.Width = area.Width;
                            _secondaryWindow.Height = area.Height;
                            // The bounds are set first so the window is on the target monitor when
                            // it is maximized there.
                            _secondaryWindow.WindowState = WindowState.Maximized;
                        }
                        else
                        {
                            _ = AutoLaunchCustomerDisplayAsync();
                        }
                    }
                    else if (screens.Count <= 1 && _secondaryWindow != null)
                    {
                        // With one screen left, the customer window is closed.
                        CloseSecondaryCustomerDisplayWindow();
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Adapter for a JSON argument. An Undefined element, such as default(JsonElement), leaves
        /// targetId null, and the window opens with no chosen display.
        /// </summary>
        private void OpenSecondaryCustomerDisplayWindow(JsonElement arg)
        {
            string? targetId = null;
            if (arg.ValueKind != JsonValueKind.Undefined && arg.TryGetProperty("displayId", out var dId))
            {
                targetId = dId.GetString();
            }
            OpenSecondaryCustomerDisplayWindow(targetId);
        }
    }
}
