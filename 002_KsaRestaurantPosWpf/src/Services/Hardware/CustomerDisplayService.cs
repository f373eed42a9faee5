/*
 * Sends two lines of text to a serial customer display and supplies serial port names to pick
 * from. SendMessage replaces missing arguments with defaults and opens the port at 8 data bits, no
 * parity and one stop bit. It then writes a clear command, followed by a row command and text for
 * each line, and the using block closes the port. Each call opens and closes the port itself, so
 * no state is shared between calls.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace KsaRestaurantPos.Wpf.Services.Hardware
{
    public class CustomerDisplayService
    {
        /// <summary>
        /// Falls back to a fixed COM1 to COM4 list when no ports are found or the lookup throws, so
        /// a picker never gets an empty list.
        /// </summary>
        public static string[] GetAvailablePorts()
        {
            try
            {
                var ports = SerialPort.GetPortNames();
                return ports != null && ports.Length > 0 ? ports : new[] { "COM1", "COM2", "COM3", "COM4" };
            }
            catch
            {
                return new[] { "COM1", "COM2", "COM3", "COM4" };
            }
        }

        /// <summary>
        /// Returns true only if every write completed; a missing or busy port, or a write that
        /// exceeds the one-second timeout, yields false.
        /// </summary>
        public static bool SendMessage(string portName, int baudRate, string line1, string line2, string protocol = "escpos")
        {
            if (string.IsNullOrWhiteSpace(portName)) portName = "COM1";
            if (baudRate <= 0) baudRate = 9600;
            if (line1 == null) line1 = "";
            if (line2 == null) line2 = "";

            try
            {
                using var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                port.Open();

                // Matching is case-insensitive and by substring, and null or unmatched names use
                // ESC/POS. Each line is cut or padded to the 20-character row and ended with the
                // row command's CR: "Total" goes out as 20 bytes and CR. Non-ASCII characters
                // become '?'.
                string proto = (protocol ?? "escpos").ToLowerInvariant();

                // Limit Line 1 to 20 characters
                byte[] line1Bytes = Encoding.ASCII.GetBytes(line1.PadRight(20).Substring(0, 20) + "\r");

                // Limit Line 2 to 20 characters
                byte[] line2Bytes = Encoding.ASCII.GetBytes(line2.PadRight(20).Substring(0, 20) + "\r");

                // A name containing both "cd5220" and "utc" takes this branch, because it is
                // checked first.
                if (proto.Contains("cd5220"))
                {
                    // CD5220 Protocol Sequence
                    // 1. Clear Screen (0x0C)
                    port.Write(new byte[] { 0x0C }, 0, 1);

                    // 2. Row 1 Instruction: ESC Q A + Text
                    port.Write(new byte[] { 0x1B, 0x51, 0x41 }, 0, 3);
                    port.Write(line1Bytes, 0, line1Bytes.Length);

                    // 3. Row 2 Instruction: ESC Q B + Text
                    port.Write(new byte[] { 0x1B, 0x51, 0x42 }, 0, 3);
                    port.Write(line2Bytes, 0, line2Bytes.Length);
                }
                else if (proto.Contains("utc"))
                {
                    // UTC Protocol Sequence
                    // 1. Clear Screen (0x1F)
                    port.Write(new byte[] { 0x1F }, 0, 1);

                    // 2. Row 1 Instruction: ESC u A + Text
                    port.Write(new byte[] { 0x1B, 0x75, 0x41 }, 0, 3);
                    port.Write(line1Bytes, 0, line1Bytes.Length);

                    // 3. Row 2 Instruction: ESC u B + Text
                    port.Write(new byte[] { 0x1B, 0x75, 0x42 }, 0, 3);
                    port.Write(line2Bytes, 0, line2Bytes.Length);
                }
                else
                {
                    // Generic ESC/POS protocol sequence
                    // 1. Initialize (ESC @) and Clear Screen: Form Feed (0x0C)
                    port.Write(new byte[] { 0x1B, 0x40, 0x0C }, 0, 3);

                    // 2. Row 1 Instruction: ESC Q A + Text
                    port.Write(new byte[] { 0x1B, 0x51, 0x41 }, 0, 3);
                    port.Write(line1Bytes, 0, line1Bytes.Length);

                    // 3. Row 2 Instruction: ESC Q B + Text
                    port.Write(new byte[] { 0x1B, 0x51, 0x42 }, 0, 3);
                    port.Write(line2Bytes, 0, line2Bytes.Length);
                }

                return true;
            }
            catch (Exception)
            {
                // The caller learns only that sending failed, not why.
                return false;
            }
        }

        /// <summary>
        /// The customer-display window's page. It shows the welcome texts until an order arrives,
        /// and takes every update as a WebView2 message: a config object (welcomeTitle,
        /// welcomeSubtitle, tagline, showScale, under "config" or at the top level) and the order
        /// state the till sends (items with name, qty and total; subtotal, vat, total; weight).
        /// </summary>
        public static string GetHtmlForWebView() => """
<!DOCTYPE html>
<html><head><meta charset="utf-8"><style>
body{margin:0;font-family:Segoe UI,Tahoma,sans-serif;background:#0F172A;color:#E2E8F0;display:flex;flex-direction:column;height:100vh}
header{padding:24px;text-align:center}h1{margin:0;font-size:40px}h2{margin:8px 0 0;font-weight:normal;color:#94A3B8}
main{flex:1;overflow:auto;padding:0 32px}table{width:100%;border-collapse:collapse;font-size:26px}td{padding:8px;border-bottom:1px solid #334155}
td.n{text-align:right}footer{padding:24px 32px;font-size:34px;display:flex;justify-content:space-between}#tag{text-align:center;color:#94A3B8;padding:12px}
</style></head><body>
<header><h1 id="title">Welcome</h1><h2 id="subtitle"></h2></header>
<main><table id="items"></table></main>
<footer><span id="weight"></span><span id="totals"></span></footer>
<div id="tag"></div>
<script>
var showScale = true;
function text(id, v) { document.getElementById(id).textContent = v == null ? '' : String(v); }
function money(v) { return Number(v || 0).toFixed(2); }
function apply(m) {
  if (typeof m === 'string') { try { m = JSON.parse(m); } catch (e) { return; } }
  if (!m) return;
  var c = m.config || m;
  if (c.welcomeTitle !== undefined) text('title', c.welcomeTitle);
  if (c.welcomeSubtitle !== undefined) text('subtitle', c.welcomeSubtitle);
  if (c.tagline !== undefined) text('tag', c.tagline);
  if (c.showScale !== undefined) showScale = !!c.showScale;
  var s = m.state || m;
  if (Array.isArray(s.items)) {
    var table = document.getElementById('items');
    table.innerHTML = '';
    s.items.forEach(function (i) {
      var qty = i.qty != null ? i.qty : i.quantity;
      var row = table.insertRow();
      [i.name || '', qty != null ? qty : '', money(i.total != null ? i.total : (i.price || 0) * (qty || 1))].forEach(function (v, k) {
        var cell = row.insertCell(); cell.textContent = v; if (k) cell.className = 'n';
      });
    });
  }
  if (s.total !== undefined) text('totals', 'Subtotal ' + money(s.subtotal) + '   VAT ' + money(s.vat) + '   Total ' + money(s.total));
  if (s.weight !== undefined) text('weight', showScale ? Number(s.weight).toFixed(3) + ' kg' : '');
}
if (window.chrome && window.chrome.webview) window.chrome.webview.addEventListener('message', function (e) { apply(e.data); });
</script></body></html>
""";
    }
}
