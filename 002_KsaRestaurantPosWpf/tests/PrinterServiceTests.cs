using System;
using System.IO;
using System.Linq;
using System.Text;
using KsaRestaurantPos.Wpf.Services.Hardware;
using TormeVo;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    // The spooler folder is named by a process-wide variable, so these run with the other tests
    // that set it.
    [Collection("DatabaseService")]
    public class PrinterServiceTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pos-printers-" + Guid.NewGuid().ToString("N"));

        public PrinterServiceTests()
        {
            AddPrinter("Office LaserJet", "USB002", "HP LaserJet", isDefault: true);
            AddPrinter("XP-80C", "USB001", "XP-80C Thermal");
            Environment.SetEnvironmentVariable("TORMEVO_SPOOLER_DIR", _root);
            RawSpoolerEngine.GetPrinters(forceRescan: true);
        }

        public void Dispose() => Directory.Delete(_root, true);

        private void AddPrinter(string name, string port, string driver, bool isDefault = false)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
            File.WriteAllText(Path.Combine(dir, "port"), port);
            File.WriteAllText(Path.Combine(dir, "driver"), driver);
            if (isDefault) File.WriteAllText(Path.Combine(dir, "default"), "");
        }

        [Fact]
        public void PrintReceiptLandsATextReceiptOnTheThermalPrinterTheNameResolvesTo()
        {
            Assert.True(PrinterService.PrintReceipt("POS-80", "DAILY POS SUMMARY REPORT\nTotal Sales: 95.00 SAR"));

            Assert.Empty(Directory.GetFiles(Path.Combine(_root, "Office LaserJet"), "*.prn"));
            var bytes = File.ReadAllBytes(Directory.GetFiles(Path.Combine(_root, "XP-80C"), "*.prn").Single());
            var text = Encoding.ASCII.GetString(bytes);
            Assert.Contains("DAILY POS SUMMARY REPORT", text);
            Assert.Contains("Total Sales: 95.00 SAR", text);
            // Text mode (no GS v 0 raster), ending in the cut.
            Assert.DoesNotContain("\u001Dv0", text);
            Assert.Equal(new byte[] { 0x1D, 0x56 }, bytes.Skip(bytes.Length - 3).Take(2));
        }
    }
}
