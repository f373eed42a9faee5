/*
 * Stand-in for WebView2 / Microsoft Edge (the Microsoft.Web.WebView2 package), for TormeVo builds
 * that are not on Windows. It has the names WinFormsThermalRasterizer uses and is a plain renderer,
 * not a browser: a document is reduced to its text (head, styles and scripts dropped, block ends
 * and br as line breaks), which is laid out in black on white at the view's width with
 * System.Drawing. It runs no script: a script is answered with the height in pixels of the
 * document's layout, or the floor that the script's last Math.max names where that is more, as a
 * browser would answer the measuring scripts; a script that writes a document (document.write of a string) has that
 * document taken as the view's document first. Page.captureScreenshot (base64 PNG in "data") and
 * CapturePreviewAsync return that layout as a picture; PrintAsync draws one page of it at 96 dpi
 * and hands it as a PNG document to the printer named in the print settings through the spooler
 * declarations (TormeVo.WinSpool).
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TormeVo;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png = 0
    }

    public enum CoreWebView2PrintStatus
    {
        Succeeded = 0,
        PrinterUnavailable = 1,
        OtherError = 2
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    /// <summary>
    /// Sizes and margins are in inches, with the browser's defaults (Letter, 0.4 in margins).
    /// </summary>
    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; } = "";
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        private const float FontPx = 13;
        private readonly WinForms.WebView2 _view;
        private string _html = "";

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment)
        {
            _view = view;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>
        /// As in the browser, completion is reported later on the calling thread's message loop.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            _html = htmlContent ?? "";
            var args = new CoreWebView2NavigationCompletedEventArgs(true);
            var context = SynchronizationContext.Current;
            if (context != null) context.Post(_ => NavigationCompleted?.Invoke(this, args), null);
            else NavigationCompleted?.Invoke(this, args);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            int at = javaScript.IndexOf("document.write(", StringComparison.Ordinal);
            if (at >= 0)
            {
                var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(javaScript.Substring(at + "document.write(".Length)));
                if (reader.Read() && reader.TokenType == JsonTokenType.String)
                    _html = reader.GetString() ?? "";
            }
            using var measure = new Bitmap(1, 1);
            using var g = Graphics.FromImage(measure);
            using var font = new Font(FontFamily.GenericSansSerif, FontPx, GraphicsUnit.Pixel);
            var lines = Layout(g, font);
            int height = lines.Count == 0 ? 0 : (int)Math.Ceiling(lines[lines.Count - 1].Box.Bottom);
            var floor = Regex.Match(javaScript, @"Math\.max\([^()]*,\s*(\d+)\)", RegexOptions.RightToLeft);
            if (floor.Success) height = Math.Max(height, int.Parse(floor.Groups[1].Value));
            return Task.FromResult(height.ToString());
        }

        /// <summary>
        /// Answers Page.captureScreenshot with the clip (or the view) of the layout at the clip's
        /// scale; other methods are not available here.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            if (methodName != "Page.captureScreenshot")
                throw new NotSupportedException($"DevTools method {methodName} is not available");

            float x = 0, y = 0, width = _view.Width, height = _view.Height, scale = 1;
            using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson))
            {
                if (doc.RootElement.TryGetProperty("clip", out var clip))
                {
                    x = clip.GetProperty("x").GetSingle();
                    y = clip.GetProperty("y").GetSingle();
                    width = clip.GetProperty("width").GetSingle();
                    height = clip.GetProperty("height").GetSingle();
                    if (clip.TryGetProperty("scale", out var s)) scale = s.GetSingle();
                }
            }
            var png = Draw((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale), scale, -x, -y);
            return Task.FromResult(JsonSerializer.Serialize(new { data = Convert.ToBase64String(png) }));
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var png = Draw(_view.Width, _view.Height, 1, 0, 0);
            imageStream.Write(png, 0, png.Length);
            return Task.CompletedTask;
        }

        /// <summary>
        /// One page of PageWidth x PageHeight at 96 dpi, the layout placed inside the margins, sent
        /// as a RAW document; a blank printer name means the default printer.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var name = printSettings.PrinterName;
            if (string.IsNullOrWhiteSpace(name))
            {
                int size = 256;
                var sb = new StringBuilder(size);
                name = WinSpool.GetDefaultPrinter(sb, ref size) ? sb.ToString() : "";
            }

            var defaults = new WinSpool.PRINTER_DEFAULTS { DesiredAccess = WinSpool.PRINTER_ACCESS_USE };
            if (!WinSpool.OpenPrinter(name, out var h, ref defaults))
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            try
            {
                var page = Draw((int)Math.Round(printSettings.PageWidth * 96), (int)Math.Round(printSettings.PageHeight * 96), 1,
                    (float)(printSettings.MarginLeft * 96), (float)(printSettings.MarginTop * 96));
                var docInfo = new WinSpool.DOC_INFO_1 { pDocName = "WebView2 page", pDatatype = "RAW" };
                if (WinSpool.StartDocPrinter(h, 1, ref docInfo) == 0)
                    return Task.FromResult(CoreWebView2PrintStatus.OtherError);
                bool ok = WinSpool.StartPagePrinter(h) && WinSpool.WritePrinter(h, page, page.Length, out int written) && written == page.Length;
                WinSpool.EndPagePrinter(h);
                ok &= WinSpool.EndDocPrinter(h);
                return Task.FromResult(ok ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError);
            }
            finally
            {
                WinSpool.ClosePrinter(h);
            }
        }

        /// <summary>
        /// The document's text paragraphs, each wrapped to the view's width, one below the other.
        /// </summary>
        private List<(string Text, RectangleF Box)> Layout(Graphics g, Font font)
        {
            var lines = new List<(string, RectangleF)>();
            int width = Math.Max(1, _view.Width);
            float top = 0;
            foreach (var raw in RawSpoolerEngine.HtmlToText(_html).Split('\n'))
            {
                var text = raw.Trim();
                if (text.Length == 0) continue;
                var size = g.MeasureString(text, font, width);
                lines.Add((text, new RectangleF(0, top, width, size.Height)));
                top += size.Height;
            }
            return lines;
        }

        private byte[] Draw(int width, int height, float scale, float dx, float dy)
        {
            using var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, FontPx, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.ScaleTransform(scale, scale);
                g.TranslateTransform(dx, dy);
                foreach (var (text, box) in Layout(g, font))
                    g.DrawString(text, font, Brushes.Black, box);
            }
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// The view: its size is the layout's width and the preview's viewport.
    /// </summary>
    public class WebView2 : System.Windows.Forms.Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this, environment);
                CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            }
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent) => CoreWebView2!.NavigateToString(htmlContent);

        public Task<string> ExecuteScriptAsync(string script) => CoreWebView2!.ExecuteScriptAsync(script);
    }
}
