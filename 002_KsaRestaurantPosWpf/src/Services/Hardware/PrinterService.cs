/*
 * The shell's printing calls, each handed to the print manager's RawSpoolerEngine (compiled into
 * this build from 001_TormeVo), so both programs resolve printers and build ESC/POS the same way.
 * Where a caller gives no cut or feed, the print manager's job defaults apply: cut, four lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TormeVo;

namespace KsaRestaurantPos.Wpf.Services.Hardware
{
    public class PrinterService
    {
        private const bool DefaultAutoCut = true;
        private const int DefaultFeedLines = 4;

        public static string DefaultPrinterName =>
            RawSpoolerEngine.GetPrinters().FirstOrDefault(p => p.IsDefault)?.Name ?? "";

        public static List<string> GetInstalledPrinters() =>
            RawSpoolerEngine.GetPrinters().Select(p => p.Name).ToList();

        /// <summary>
        /// Null when the picture cannot be converted.
        /// </summary>
        public static byte[]? ConvertPngStreamToEscPosRaster(Stream png, int dots)
        {
            using var ms = new MemoryStream();
            png.CopyTo(ms);
            var raster = RawSpoolerEngine.ConvertPngBytesToEscPosRaster(ms.ToArray(), dots, DefaultAutoCut, DefaultFeedLines, kickDrawer: false);
            return raster.Length > 0 ? raster : null;
        }

        public static bool SendBytesToNetworkPrinter(string ip, int port, byte[] data) =>
            RawSpoolerEngine.SendRawToNetworkPrinter(ip, port, data, out _);

        public static bool SendBytesToPrinter(string printerName, byte[] data)
        {
            var target = RawSpoolerEngine.ResolveTargetPrinter(printerName);
            return target != null && RawSpoolerEngine.SendRawToWindowsPrinter(target.Name, target.PortName, data, out _, out _);
        }

        public static string? ResolveThermalPrinterName(string name) =>
            RawSpoolerEngine.ResolveTargetPrinter(name, preferThermal: true)?.Name;

        /// <summary>
        /// Prints text as a text-mode receipt on the printer the name resolves to: 384 dots wide when
        /// that printer's name says 58 (mm), else 576, as the print manager sizes a local job.
        /// </summary>
        public static bool PrintReceipt(string printerName, string text)
        {
            var target = RawSpoolerEngine.ResolveTargetPrinter(printerName);
            if (target == null) return false;
            int dots = target.Name.Contains("58", StringComparison.OrdinalIgnoreCase) ? 384 : 576;
            var payload = RawSpoolerEngine.RenderFallbackReceiptEscPos(text, dots, DefaultAutoCut, DefaultFeedLines);
            return RawSpoolerEngine.SendRawToWindowsPrinter(target.Name, target.PortName, payload, out _, out _);
        }
    }
}
