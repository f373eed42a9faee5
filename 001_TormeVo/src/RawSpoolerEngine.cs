/*
 * The printer engine behind the form and the HTTP server: lists installed printers (cached, safe to
 * call from several threads), picks the printer a job goes to, builds ESC/POS bytes (test receipt,
 * drawer kick, text-mode receipt, PNG to GS v 0 raster) and sends them either as a RAW document
 * through the print spooler or over TCP to a network printer. Every spooler call goes through
 * WinSpool. PNG decoding is done here with DeflateStream, so the same code runs wherever it is
 * compiled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TormeVo;

public static class RawSpoolerEngine
{
    private const uint PRINTER_STATUS_OFFLINE = 0x80;
    private const uint PRINTER_STATUS_NOT_AVAILABLE = 0x1000;
    private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x400;
    private const uint PRINTER_ATTRIBUTE_ENABLE_BIDI = 0x800;

    /// <summary>
    /// ESC @ (reset) then ESC t 16 (code page WPC1252, which matches Latin-1 text). Every payload
    /// starts with these five bytes.
    /// </summary>
    private static readonly byte[] InitBytes = { 0x1B, 0x40, 0x1B, 0x74, 0x10 };
    private static readonly Encoding PrinterText = Encoding.GetEncoding(28591);

    private static readonly string[] VirtualOrFullPageKeywords =
    {
        "pdf", "xps", "onenote", "fax", "anydesk", "laserjet", "deskjet", "officejet",
        "ecotank", "pixma", "brother hl", "brother mfc"
    };

    private static readonly string[] ThermalKeywords =
    {
        "pos", "80", "58", "thermal", "receipt", "xprinter", "xp-", "rongta", "rp", "tm-t", "tm-m",
        "epson", "bixolon", "star", "zywell", "hprt", "citizen", "gprinter", "sewoo", "black copper",
        "snbc", "sunmi", "imin", "zy", "zj", "ticket", "roll", "bill", "counter", "cashier", "tm-",
        "tsp", "ct-", "srp-", "q80"
    };

    private static readonly object _cacheLock = new object();
    private static List<PrinterDetail>? _cache;

    public static List<PrinterDetail> GetPrinters(bool forceRescan = false)
    {
        lock (_cacheLock)
        {
            if (_cache == null || forceRescan)
                _cache = EnumeratePrinters();
            return new List<PrinterDetail>(_cache);
        }
    }

    private static List<PrinterDetail> EnumeratePrinters()
    {
        var list = new List<PrinterDetail>();
        const int flags = WinSpool.PRINTER_ENUM_LOCAL | WinSpool.PRINTER_ENUM_CONNECTIONS;
        WinSpool.EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out int needed, out _);
        if (needed <= 0) return list;

        var buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!WinSpool.EnumPrinters(flags, null, 2, buf, needed, out needed, out int count))
                return list;

            var defaultName = GetDefaultPrinterName();
            var size = Marshal.SizeOf<WinSpool.PRINTER_INFO_2>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WinSpool.PRINTER_INFO_2>(buf + i * size);
                string name = info.pPrinterName ?? "", port = info.pPortName ?? "", driver = info.pDriverName ?? "";
                list.Add(new PrinterDetail
                {
                    Name = name,
                    PortName = port,
                    DriverName = driver,
                    IsDefault = string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                    StatusFlags = info.Status,
                    AttributeFlags = info.Attributes,
                    IsOnline = (info.Status & (PRINTER_STATUS_OFFLINE | PRINTER_STATUS_NOT_AVAILABLE)) == 0
                               && (info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) == 0,
                    IsUsb = port.ToUpperInvariant().Contains("USB"),
                    IsThermalCandidate = (LooksThermal(name) || LooksThermal(driver)) && !IsVirtualOrFullPagePrinter(name, driver)
                });
            }
            return list;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    private static string GetDefaultPrinterName()
    {
        int size = 0;
        WinSpool.GetDefaultPrinter(null, ref size);
        if (size <= 0) return "";
        var sb = new StringBuilder(size);
        return WinSpool.GetDefaultPrinter(sb, ref size) ? sb.ToString() : "";
    }

    private static bool LooksThermal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value!.Trim().ToLowerInvariant();
        return ThermalKeywords.Any(k => v.Contains(k));
    }

    public static bool IsVirtualOrFullPagePrinter(string? printerName, string? driverName)
    {
        var v = ((printerName ?? "") + " | " + (driverName ?? "")).ToLowerInvariant();
        return VirtualOrFullPageKeywords.Any(k => v.Contains(k));
    }

    /// <summary>
    /// Exact name first, then a name that contains or is contained in the request, or a port with
    /// that name. Otherwise an online thermal candidate (when preferred), the default printer, or
    /// the first one. Null only when no printer is installed.
    /// </summary>
    public static PrinterDetail? ResolveTargetPrinter(string? requestedName, bool preferThermal = true, bool forceRescan = false)
    {
        var printers = GetPrinters(forceRescan);
        if (printers.Count == 0) return null;

        var wanted = (requestedName ?? "").Trim();
        if (wanted.Length > 0)
        {
            var match = printers.FirstOrDefault(p => p.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                        ?? printers.FirstOrDefault(p => p.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                                                     || wanted.IndexOf(p.Name, StringComparison.OrdinalIgnoreCase) >= 0
                                                     || p.PortName.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
            // A printer added since the last scan is found by a rescan before falling back.
            if (!forceRescan) return ResolveTargetPrinter(requestedName, preferThermal, forceRescan: true);
        }

        return (preferThermal ? printers.FirstOrDefault(p => p.IsOnline && p.IsThermalCandidate) : null)
               ?? printers.FirstOrDefault(p => p.IsDefault)
               ?? printers[0];
    }

    public static byte[] BuildTestPrintEscPos(string printerName, int dots)
    {
        int cols = dots >= 576 ? 48 : 32;
        using var ms = new MemoryStream();
        ms.Write(InitBytes, 0, InitBytes.Length);
        WriteBytes(ms, 0x1B, 0x61, 0x01, 0x1B, 0x45, 0x01); // centre, bold
        WriteText(ms, "TormeVo TEST PRINT\n");
        WriteBytes(ms, 0x1B, 0x45, 0x00, 0x1B, 0x61, 0x00); // bold off, left
        var lines = new List<string>
        {
            new string('-', cols),
            "Printer: " + printerName,
            $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Roll: {(dots >= 576 ? "80mm" : "58mm")} / {dots} dots",
            new string('-', cols)
        };
        foreach (var line in Wrap(string.Join("\n", lines), cols))
            WriteText(ms, line + "\n");
        WriteFeedAndCut(ms, 4, true);
        return ms.ToArray();
    }

    /// <summary>
    /// ESC p 0 t1 t2: pulse drawer pin 2 for 50 ms on, 500 ms off.
    /// </summary>
    public static byte[] GetCashDrawerKickBytes() => new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    public static bool SendRawToWindowsPrinter(string printerName, string portName, byte[] data, out string method, out string error)
    {
        method = string.IsNullOrWhiteSpace(portName) ? "Spooler RAW" : $"Spooler RAW ({portName})";
        error = "";
        var defaults = new WinSpool.PRINTER_DEFAULTS { DesiredAccess = WinSpool.PRINTER_ACCESS_USE };
        if (!WinSpool.OpenPrinter(printerName, out var h, ref defaults))
        {
            error = $"OpenPrinter failed for '{printerName}' (Win32 error {Marshal.GetLastWin32Error()})";
            return false;
        }

        try
        {
            var doc = new WinSpool.DOC_INFO_1 { pDocName = "TormeVo RAW", pDatatype = "RAW" };
            if (WinSpool.StartDocPrinter(h, 1, ref doc) == 0)
            {
                error = $"StartDocPrinter failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            try
            {
                if (!WinSpool.StartPagePrinter(h))
                {
                    error = $"StartPagePrinter failed (Win32 error {Marshal.GetLastWin32Error()})";
                    return false;
                }
                var ok = WinSpool.WritePrinter(h, data, data.Length, out int written) && written == data.Length;
                if (!ok)
                    error = $"WritePrinter wrote {written} of {data.Length} bytes (Win32 error {Marshal.GetLastWin32Error()})";
                WinSpool.EndPagePrinter(h);
                return ok;
            }
            finally
            {
                WinSpool.EndDocPrinter(h);
            }
        }
        finally
        {
            WinSpool.ClosePrinter(h);
        }
    }

    public static bool PurgePrinterQueue(string printerName, out string result)
    {
        var defaults = new WinSpool.PRINTER_DEFAULTS { DesiredAccess = WinSpool.PRINTER_ACCESS_ADMINISTER };
        if (!WinSpool.OpenPrinter(printerName, out var h, ref defaults))
        {
            result = $"Queue purge failed for '{printerName}': the printer could not be opened (Win32 error {Marshal.GetLastWin32Error()}).";
            return false;
        }

        try
        {
            var ok = WinSpool.SetPrinter(h, 0, IntPtr.Zero, WinSpool.PRINTER_CONTROL_PURGE);
            result = ok
                ? $"Queue cleared for '{printerName}': all pending jobs were purged."
                : $"Queue purge failed for '{printerName}' (Win32 error {Marshal.GetLastWin32Error()}).";
            return ok;
        }
        finally
        {
            WinSpool.ClosePrinter(h);
        }
    }

    /// <summary>
    /// Runs in the background: bidirectional support on USB thermal printers makes the spooler
    /// wait on status replies, so it is switched off on each one that has it. Never throws.
    /// </summary>
    public static Task DisableBidiOnAllUsbThermalPrintersAsync(Action<string> log)
    {
        return Task.Run(() =>
        {
            try
            {
                foreach (var p in GetPrinters(forceRescan: true))
                {
                    if (!p.IsUsb || !p.IsThermalCandidate || (p.AttributeFlags & PRINTER_ATTRIBUTE_ENABLE_BIDI) == 0)
                        continue;

                    if (ClearPrinterAttribute(p.Name, PRINTER_ATTRIBUTE_ENABLE_BIDI))
                    {
                        p.AttributeFlags &= ~PRINTER_ATTRIBUTE_ENABLE_BIDI;
                        log($"Bidirectional support disabled on USB thermal printer '{p.Name}' ({p.PortName})");
                    }
                    else
                    {
                        log($"WARN Could not disable bidirectional support on '{p.Name}' (Win32 error {Marshal.GetLastWin32Error()})");
                    }
                }
            }
            catch (Exception ex)
            {
                try { log("WARN Bidi check failed: " + ex.Message); } catch { }
            }
        });
    }

    private static bool ClearPrinterAttribute(string printerName, uint flag)
    {
        var defaults = new WinSpool.PRINTER_DEFAULTS { DesiredAccess = WinSpool.PRINTER_ALL_ACCESS };
        if (!WinSpool.OpenPrinter(printerName, out var h, ref defaults)) return false;

        var buf = IntPtr.Zero;
        try
        {
            WinSpool.GetPrinter(h, 2, IntPtr.Zero, 0, out int needed);
            if (needed <= 0) return false;
            buf = Marshal.AllocHGlobal(needed);
            if (!WinSpool.GetPrinter(h, 2, buf, needed, out needed)) return false;

            var attrAt = buf + (int)Marshal.OffsetOf<WinSpool.PRINTER_INFO_2>(nameof(WinSpool.PRINTER_INFO_2.Attributes));
            Marshal.WriteInt32(attrAt, (int)((uint)Marshal.ReadInt32(attrAt) & ~flag));
            // A null security descriptor leaves the printer's security as it is.
            Marshal.WriteIntPtr(buf + (int)Marshal.OffsetOf<WinSpool.PRINTER_INFO_2>(nameof(WinSpool.PRINTER_INFO_2.pSecurityDescriptor)), IntPtr.Zero);
            return WinSpool.SetPrinter(h, 2, buf, 0);
        }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            WinSpool.ClosePrinter(h);
        }
    }

    public static bool ProbeNetworkPrinter(string ip, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(ip, port).Wait(timeoutMs) && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    public static bool SendRawToNetworkPrinter(string ip, int port, byte[] data, out string error)
    {
        error = "";
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(ip, port).Wait(3000) || !client.Connected)
            {
                error = $"Connect to {ip}:{port} timed out";
                return false;
            }
            client.SendTimeout = 10_000;
            using var stream = client.GetStream();
            stream.Write(data, 0, data.Length);
            stream.Flush();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Layout: init (bytes 0..4), drawer kick (bytes 5..9) when asked, the picture scaled to
    /// dotsWidth as GS v 0 bands of up to 256 rows (transparent counts as white, dark below 128),
    /// then feed and cut. Empty when the PNG cannot be read.
    /// </summary>
    public static byte[] ConvertPngBytesToEscPosRaster(byte[] png, int dotsWidth, bool autoCut, int feedLines, bool kickDrawer)
    {
        try
        {
            if (!TryDecodePngLuminance(png, out int w, out int h, out byte[] lum))
                return Array.Empty<byte>();

            int rowBytes = Math.Max(1, dotsWidth / 8);
            int outW = rowBytes * 8;
            int outH = Math.Max(1, (int)((long)h * outW / w));

            using var ms = new MemoryStream();
            ms.Write(InitBytes, 0, InitBytes.Length);
            if (kickDrawer)
            {
                var kick = GetCashDrawerKickBytes();
                ms.Write(kick, 0, kick.Length);
            }

            for (int band = 0; band < outH; band += 256)
            {
                int rows = Math.Min(256, outH - band);
                WriteBytes(ms, 0x1D, 0x76, 0x30, 0x00, (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8), (byte)(rows & 0xFF), (byte)(rows >> 8));
                for (int y = band; y < band + rows; y++)
                {
                    int sy = (int)((long)y * h / outH);
                    for (int xb = 0; xb < rowBytes; xb++)
                    {
                        byte b = 0;
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int sx = (int)((long)(xb * 8 + bit) * w / outW);
                            if (lum[sy * w + sx] < 128) b |= (byte)(0x80 >> bit);
                        }
                        ms.WriteByte(b);
                    }
                }
            }

            WriteFeedAndCut(ms, feedLines, autoCut);
            return ms.ToArray();
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Reads a non-interlaced PNG of any colour type and bit depth into one luminance byte per
    /// pixel, composited on white.
    /// </summary>
    private static bool TryDecodePngLuminance(byte[] png, out int width, out int height, out byte[] lum)
    {
        width = height = 0;
        lum = Array.Empty<byte>();
        byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        if (png == null || png.Length < 33 || !png.Take(8).SequenceEqual(signature)) return false;

        int bitDepth = 0, colorType = 0, interlace = 0;
        byte[]? palette = null, trns = null;
        using var idat = new MemoryStream();
        for (int pos = 8; pos + 8 <= png.Length;)
        {
            int len = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
            var type = Encoding.ASCII.GetString(png, pos + 4, 4);
            int data = pos + 8;
            if (type == "IHDR")
            {
                width = (png[data] << 24) | (png[data + 1] << 16) | (png[data + 2] << 8) | png[data + 3];
                height = (png[data + 4] << 24) | (png[data + 5] << 16) | (png[data + 6] << 8) | png[data + 7];
                bitDepth = png[data + 8];
                colorType = png[data + 9];
                interlace = png[data + 12];
            }
            else if (type == "PLTE") palette = png.Skip(data).Take(len).ToArray();
            else if (type == "tRNS") trns = png.Skip(data).Take(len).ToArray();
            else if (type == "IDAT") idat.Write(png, data, len);
            else if (type == "IEND") break;
            pos = data + len + 4;
        }

        int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || channels == 0 || interlace != 0 || idat.Length < 3) return false;
        if (colorType == 3 && palette == null) return false;

        int bitsPerPixel = channels * bitDepth;
        int bpp = Math.Max(1, bitsPerPixel / 8);
        int stride = (width * bitsPerPixel + 7) / 8;
        var raw = new byte[height * (stride + 1)];
        // The zlib stream's two header bytes come before the deflate data.
        using (var z = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
        {
            int got = 0, n;
            while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
            if (got < raw.Length) return false;
        }

        lum = new byte[width * height];
        var prev = new byte[stride];
        var cur = new byte[stride];
        int max = (1 << bitDepth) - 1;
        for (int y = 0; y < height; y++)
        {
            int filter = raw[y * (stride + 1)];
            Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
            for (int i = 0; i < stride; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                cur[i] = (byte)(cur[i] + filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                    _ => 0
                });
            }

            for (int x = 0; x < width; x++)
            {
                int Sample(int ch)
                {
                    int k = x * channels + ch;
                    if (bitDepth == 16) return cur[k * 2];
                    if (bitDepth == 8) return cur[k];
                    int bit = k * bitDepth;
                    return (cur[bit >> 3] >> (8 - bitDepth - (bit & 7))) & max;
                }

                int r, g, bl, alpha = 255;
                if (colorType == 3)
                {
                    int idx = Sample(0);
                    r = palette![idx * 3]; g = palette[idx * 3 + 1]; bl = palette[idx * 3 + 2];
                    if (trns != null && idx < trns.Length) alpha = trns[idx];
                }
                else if (colorType == 0 || colorType == 4)
                {
                    r = g = bl = bitDepth < 8 ? Sample(0) * 255 / max : Sample(0);
                    if (colorType == 4) alpha = Sample(1);
                }
                else
                {
                    r = Sample(0); g = Sample(1); bl = Sample(2);
                    if (colorType == 6) alpha = Sample(3);
                }

                int l = (r * 299 + g * 587 + bl * 114) / 1000;
                lum[y * width + x] = (byte)(255 - (255 - l) * alpha / 255);
            }

            var t = prev; prev = cur; cur = t;
        }
        return true;
    }

    /// <summary>
    /// Text-mode receipt. HTML is reduced to its text first: scripts, styles and the head are
    /// dropped, block ends and br become line breaks, other tags go and entities are decoded. Lines
    /// are wrapped to 48 columns (80 mm) or 32 (58 mm).
    /// </summary>
    public static byte[] RenderFallbackReceiptEscPos(string text, int dotsWidth, bool autoCut, int feedLines)
    {
        int cols = dotsWidth >= 576 ? 48 : 32;
        using var ms = new MemoryStream();
        ms.Write(InitBytes, 0, InitBytes.Length);
        foreach (var line in Wrap(HtmlToText(text ?? ""), cols))
            WriteText(ms, line + "\n");
        WriteFeedAndCut(ms, feedLines, autoCut);
        return ms.ToArray();
    }

    internal static string HtmlToText(string s)
    {
        // Plain text keeps its own spacing.
        if (!Regex.IsMatch(s, @"<[a-zA-Z!/]")) return s;

        s = Regex.Replace(s, @"<(script|style|head)\b[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<!--.*?-->", "", RegexOptions.Singleline);
        s = Regex.Replace(s, @"\s+", " ");
        s = Regex.Replace(s, @"<br\s*/?>|</(p|div|tr|li|h[1-6]|table|section|header|footer)\s*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<[^>]*>", "");
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        return string.Join("\n", s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    private static IEnumerable<string> Wrap(string text, int cols)
    {
        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.TrimEnd();
            while (line.Length > cols)
            {
                int cut = line.LastIndexOf(' ', cols);
                if (cut <= 0) cut = cols;
                yield return line.Substring(0, cut).TrimEnd();
                line = line.Substring(cut).TrimStart();
            }
            yield return line;
        }
    }

    private static void WriteText(Stream s, string text)
    {
        var bytes = PrinterText.GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }

    private static void WriteBytes(Stream s, params byte[] bytes) => s.Write(bytes, 0, bytes.Length);

    /// <summary>
    /// ESC d n feeds n lines; GS V 1 is a partial cut.
    /// </summary>
    private static void WriteFeedAndCut(Stream s, int feedLines, bool autoCut)
    {
        WriteBytes(s, 0x1B, 0x64, (byte)Math.Max(0, Math.Min(255, feedLines)));
        if (autoCut) WriteBytes(s, 0x1D, 0x56, 0x01);
    }
}
