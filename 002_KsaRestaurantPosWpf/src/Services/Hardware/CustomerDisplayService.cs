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
                // ESC/POS. Each line is cut to 20 characters but never padded, since the substring
                // length comes from the unpadded text: "Total" stays 5 bytes. Non-ASCII characters
                // become '?'.
                string proto = (protocol ?? "escpos").ToLowerInvariant();

                // Limit Line 1 to 20 characters
                byte[] line1Bytes = Encoding.ASCII.GetBytes(line1.PadRight(20).Substring(0, Math.Min(20, line1.Length)));

                // Limit Line 2 to 20 characters
                byte[] line2Bytes = Encoding.ASCII.GetBytes(line2.PadRight(20).Substring(0, Math.Min(20, line2.Length)));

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
    }
}
