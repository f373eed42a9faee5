/*
 * Holds one print job's settings as a mutable data object with defaults, so a request that leaves
 * a property unset still gets a usable value, such as one copy, an 80 mm roll and auto-cut.
 */
using System.Text.Json.Serialization;

namespace TormeVo
{
    public sealed class PrintJobRequest
    {
        // NETWORK mode
        public string Ip { get; set; } = "";
        public int Port { get; set; } = 9100;

        // DRIVER mode
        public string Printer { get; set; } = "";

        public string Html { get; set; } = "";
        public string Text { get; set; } = "";

        public int Copies { get; set; } = 1;
        public int RollWidthMm { get; set; } = 80;
        public string PrintSpeedMode { get; set; } = "fast_raster";

        public string PaperSize { get; set; } = "";
        public bool AutoCut { get; set; } = true;
        public int FeedLines { get; set; } = 4;
        public string Role { get; set; } = "receipt";

        /// <summary>
        /// Null when no raw command bytes are given, because unlike the string content fields it
        /// has no empty default.
        /// </summary>
        public byte[]? EscPosBytes { get; set; }
        public bool ForceDriver { get; set; }
        public bool KickDrawer { get; set; }
    }
}
