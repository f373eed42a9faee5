/*
 * Drives a serial weighing scale. Connect stores cleaned-up line settings, opens a SerialPort and
 * starts two timers. The poll timer reopens a dropped port. It also sends the fixed command of a
 * named protocol or, for the generic protocol, cycles probe commands until data follows one and
 * then locks onto that command. Received bytes are split into frames under a lock, with a one-shot
 * flush timer handing on an unterminated tail, and each frame is parsed into kilograms plus a
 * stability flag and raised through events. AutoDetectAsync disconnects, then opens short-lived
 * ports across bauds and formats, first only listening and then polling, and returns an anonymous
 * result object.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace KsaRestaurantPos.Wpf.Services.Hardware
{
    /// <summary>
    /// A snapshot of one parsed frame passed to ReadingChanged; Weight is already in kilograms, and
    /// ProcessFrame always sets Unit to "KG".
    /// </summary>
    public class ScaleReading
    {
        public double Weight { get; set; }
        public string Unit { get; set; } = "KG";
        public bool IsStable { get; set; } = true;
        public string Raw { get; set; } = "";          // what came off the wire
    }

    public class ScaleService : IDisposable
    {
        private SerialPort? _serialPort;
        /// <summary>
        /// Created dormant and armed for 180 ms by each receive that leaves bytes in the buffer, so
        /// a frame with no terminator is still processed; each rearm pushes the flush back.
        /// </summary>
        private Timer? _flushTimer;
        /// <summary>
        /// First fires after 500 ms, then every 350 ms, and keeps running while the port is closed,
        /// because it is what reconnects.
        /// </summary>
        private Timer? _pollTimer;
        /// <summary>
        /// Set by Connect and cleared only by Disconnect; PollTick reopens the port only while it
        /// is true.
        /// </summary>
        private bool _keepConnected;
        /// <summary>
        /// Keeps reconnect attempts from overlapping when timer callbacks overlap.
        /// </summary>
        private bool _isReconnecting;
        /// <summary>
        /// Command learned by probing in generic mode; null while still probing, and reset on every
        /// port open.
        /// </summary>
        private string? _lockedCommand;
        private string? _lastProbeSent;
        /// <summary>
        /// Printable characters of the frame in progress; shared by the receive event and
        /// FlushPending, so it is only touched under _lock.
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly object _lock = new object();
        /// <summary>
        /// Silence is measured from here until the first byte arrives after an open.
        /// </summary>
        private DateTime _connectedAtUtc = DateTime.UtcNow;
        private DateTime _lastReconnectAttemptUtc = DateTime.MinValue;
        private DateTime _lastDtrResetUtc = DateTime.MinValue;
        /// <summary>
        /// Index of the last probe sent; starting at -1 makes the first probe index 0.
        /// </summary>
        private int _probeIndex = -1;

        // Commands tried in turn on a generic scale until one makes data flow.
        private static readonly string[] ProbeCommands = new[] { "W\r", "Q\r", "SI\r\n", "\x05", "P\r\n", "S\r\n" };

        // ---------------------------------------------------------------
        // Live state
        // ---------------------------------------------------------------
        public double CurrentWeight { get; private set; }
        public string CurrentPort { get; private set; } = "COM3";
        public int CurrentBaudRate { get; private set; } = 9600;
        public int CurrentDataBits { get; private set; } = 8;
        public string CurrentParity { get; private set; } = "none";   // none | even | odd
        public int CurrentStopBits { get; private set; } = 1;
        public string Protocol { get; private set; } = "generic";     // generic | toledo_poll | cas_poll | sics | dialog06
        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;
        public bool KeepConnected => _keepConnected;
        public string LastError { get; private set; } = "";
        public string LastRaw { get; private set; } = "";             // last frame received (debug)
        public string LastHex { get; private set; } = "";             // last raw bytes (hex) so we can see what really came off the wire
        public long BytesReceived { get; private set; }               // total bytes seen since connect
        public DateTime? LastDataAtUtc { get; private set; }          // when the last byte arrived (null = none yet)
        public DateTime? LastWeightAtUtc { get; private set; }       // when the last weight was parsed
        public bool IsStable { get; private set; } = true;
        /// <summary>
        /// Printable form of the command in use, e.g. ENQ is spelled out and CR/LF become \r and
        /// \n; empty while generic mode has not locked a command.
        /// </summary>
        public string ActiveCommand => EscapeCmd(ResolveCommand());

        public event EventHandler<double>? WeightChanged;
        public event EventHandler<ScaleReading>? ReadingChanged;
        public event EventHandler<bool>? StatusChanged;

        // ---------------------------------------------------------------
        // Ports
        // ---------------------------------------------------------------
        public static string[] GetAvailablePorts()
        {
            try
            {
                var ports = SerialPort.GetPortNames();
                if (ports != null && ports.Length > 0)
                {
                    // Sorts by the first digit run as a number, so COM10 follows COM9 instead of
                    // COM1; names without digits get key 999 and go last.
                    return ports
                        .OrderBy(p => int.TryParse(Regex.Match(p, @"\d+").Value, out var n) ? n : 999)
                        .ToArray();
                }
                // When no ports are found or the query throws, a fixed list is returned so a
                // picker is never empty; GetRealPorts returns an empty array instead.
                return new[] { "COM1", "COM2", "COM3", "COM4" };
            }
            catch { return new[] { "COM1", "COM2", "COM3", "COM4" }; }
        }

        // Ports that actually exist on this machine (no fallback list).
        public static string[] GetRealPorts()
        {
            try
            {
                var ports = SerialPort.GetPortNames() ?? Array.Empty<string>();
                return ports
                    .OrderBy(p => int.TryParse(Regex.Match(p, @"\d+").Value, out var n) ? n : 999)
                    .ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        // ---------------------------------------------------------------
        // Connect / Disconnect
        // ---------------------------------------------------------------
        public bool Connect(string portName = "COM3", int baudRate = 9600,
                            int dataBits = 8, string parity = "none", int stopBits = 1,
                            string protocol = "generic")
        {
            // Out-of-range input falls back to defaults: blank port to COM3, baud of zero or less
            // to 9600, data bits other than 7 or 8 to 8, any stop bits but 2 to 1; parity "E"
            // becomes "even".
            CurrentPort = string.IsNullOrWhiteSpace(portName) ? "COM3" : portName.Trim();
            CurrentBaudRate = baudRate <= 0 ? 9600 : baudRate;
            CurrentDataBits = (dataBits == 7 || dataBits == 8) ? dataBits : 8;
            CurrentParity = NormalizeParity(parity);
            CurrentStopBits = stopBits == 2 ? 2 : 1;
            Protocol = string.IsNullOrWhiteSpace(protocol) ? "generic" : protocol.Trim().ToLowerInvariant();

            // Set before opening so a failed open is still retried every 2 seconds by the poll
            // timer.
            _keepConnected = true;

            // Already open on this exact port, baud and framing? Just keep it going - do NOT close and reopen.
            if (_serialPort != null && _serialPort.IsOpen &&
                string.Equals(_serialPort.PortName, CurrentPort, StringComparison.OrdinalIgnoreCase) &&
                _serialPort.BaudRate == CurrentBaudRate && _serialPort.DataBits == CurrentDataBits &&
                _serialPort.Parity == ToParity(CurrentParity) && _serialPort.StopBits == (CurrentStopBits == 2 ? StopBits.Two : StopBits.One))
            {
                // Protocol is read fresh on every PollTick, so a new protocol takes effect on the
                // next tick without reopening.
                EnsureTimersRunning();
                return true;
            }

            CloseSerialPortOnly();
            var ok = TryOpenSerialPort();
            EnsureTimersRunning();
            // The result reports only this one open attempt.
            return ok; // the poll timer keeps retrying in the background either way
        }

        private void EnsureTimersRunning()
        {
            // The ??= assignments keep existing timers, so repeated Connect calls never stack
            // extra timers.
            _flushTimer ??= new Timer(_ => FlushPending(), null, Timeout.Infinite, Timeout.Infinite);
            _pollTimer  ??= new Timer(_ => PollTick(), null, 500, 350);
        }

        private bool TryOpenSerialPort()
        {
            try
            {
                // Closes any previous port first, so PollTick can also use this method to reopen a
                // port.
                CloseSerialPortOnly();

                LastError = "";
                // Diagnostics and probe state are reset, so a reopened port relearns its command
                // and the silence clock restarts from the open.
                BytesReceived = 0; LastRaw = ""; LastHex = ""; LastDataAtUtc = null; LastWeightAtUtc = null;
                _lockedCommand = null; _probeIndex = -1; _lastProbeSent = null;
                _connectedAtUtc = DateTime.UtcNow;

                // Latin1 maps each char below 256 to one byte, so commands such as "\x05" go out
                // as single bytes.
                _serialPort = new SerialPort(CurrentPort, CurrentBaudRate, ToParity(CurrentParity), CurrentDataBits,
                                             CurrentStopBits == 2 ? StopBits.Two : StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000,
                    Handshake = Handshake.None,
                    Encoding = Encoding.Latin1
                };
                // Detached again in CloseSerialPortOnly so a disposed port raises nothing here.
                _serialPort.DataReceived += OnDataReceived;
                _serialPort.ErrorReceived += (s, e) => { LastError = "Serial line error: " + e.EventType; };

                _serialPort.Open();
                // DTR/RTS are raised once the port is open: a line without modem control lines
                // (a pseudo-terminal) refuses them, and is then used as it is.
                try { _serialPort.DtrEnable = true; _serialPort.RtsEnable = true; } catch (System.IO.IOException) { }
                // Drops bytes queued before the open so the first frame is not a stale fragment.
                _serialPort.DiscardInBuffer();

                // Subscriber exceptions are swallowed so a failing handler cannot turn a good open
                // into a reported failure.
                try { StatusChanged?.Invoke(this, true); } catch { }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // These messages end up in LastError for the user to read.
                LastError = CurrentPort + " is in use by another program (close any other scale / serial software) or access is denied.";
                CloseSerialPortOnly();
                return false;
            }
            catch (System.IO.FileNotFoundException)
            {
                LastError = CurrentPort + " does not exist on this PC. Pick the COM port shown in Windows Device Manager (Ports).";
                CloseSerialPortOnly();
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                CloseSerialPortOnly();
                return false;
            }
        }

        public void Disconnect()
        {
            _keepConnected = false;
            // Disposing both timers is what stops background reconnecting; clearing the flag alone
            // would not.
            CleanupPort(); // user explicitly asked to stop (or app shutdown)
            // Clears any half-frame so it is not joined to the first bytes after the next connect.
            lock (_lock) _buffer.Clear();
            try { StatusChanged?.Invoke(this, false); } catch { }
        }

        /// <summary>
        /// Leaves the timers and the keep-connected flag alone, so after a failure the poll timer
        /// can reopen the port.
        /// </summary>
        private void CloseSerialPortOnly()
        {
            if (_serialPort != null)
            {
                try
                {
                    _serialPort.DataReceived -= OnDataReceived;
                    if (_serialPort.IsOpen) _serialPort.Close();
                }
                catch { }
                try { _serialPort.Dispose(); } catch { }
                _serialPort = null;
            }
        }

        private void CleanupPort()
        {
            // Stops our timers and closes the port (the keep-connected flag is left alone).
            try { _pollTimer?.Dispose(); } catch { }
            try { _flushTimer?.Dispose(); } catch { }
            _pollTimer = null;
            _flushTimer = null;
            CloseSerialPortOnly();
        }

        // ---------------------------------------------------------------
        // Zero / Tare
        // ---------------------------------------------------------------
        public bool Zero() => SendRaw("Z\r\n");
        /// <summary>
        /// Zero and Tare send their text as-is whatever the protocol; both return false when the
        /// port is closed or the write throws.
        /// </summary>
        public bool Tare() => SendRaw("T\r\n");

        private bool SendRaw(string cmd)
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Write(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // Errors that suggest the port is gone close it, so the next tick sees IsConnected
                // false and starts reconnecting; a TimeoutException only records LastError.
                if (ex is System.IO.IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
                {
                    CloseSerialPortOnly();
                    try { StatusChanged?.Invoke(this, false); } catch { }
                }
            }
            return false;
        }

        private static string EscapeCmd(string c) => c.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\x05", "ENQ");

        /// <summary>
        /// Fixed protocols map to constant commands; generic returns the locked command, or an
        /// empty string while still probing.
        /// </summary>
        private string ResolveCommand()
        {
            switch (Protocol)
            {
                case "toledo_poll": return "W\r";   // Mettler Toledo: "W" + CR
                case "cas_poll":    return "Q\r";   // CAS: Q + CR = weight request
                case "sics":        return "SI\r\n";// METTLER SICS: immediate display transmission
                case "dialog06":    return "\x05";  // AND Dialog06: ENQ
                default:            return _lockedCommand ?? "";
            }
        }

        // ---------------------------------------------------------------
        // Poll loop
        // ---------------------------------------------------------------
        private void PollTick()
        {
            // Runs on a thread-pool thread; the outer catch keeps any exception from escaping the
            // timer callback.
            try
            {
                // Not connected? Try (re)connecting, throttled to every 2s so a missing scale doesn't spin.
                if (!IsConnected)
                {
                    // At most one attempt per 2 seconds, so with the 350 ms tick a missing scale
                    // is retried about every sixth tick.
                    if (_keepConnected && !_isReconnecting && (DateTime.UtcNow - _lastReconnectAttemptUtc) >= TimeSpan.FromSeconds(2))
                    {
                        _isReconnecting = true;
                        _lastReconnectAttemptUtc = DateTime.UtcNow;
                        try { TryOpenSerialPort(); }
                        finally { _isReconnecting = false; }
                    }
                    return;
                }

                // Fixed-protocol scales (Toledo / CAS / SICS / AND Dialog06) - just send their command, no autodetect.
                if (Protocol != "generic") { SendRaw(ResolveCommand()); return; }

                // Silence since the last byte, or since the open when nothing has arrived yet.
                var elapsed = DateTime.UtcNow - (LastDataAtUtc ?? _connectedAtUtc);
                // Only after data has been seen. Example: last byte at 0 s; at about 8.05 s
                // DTR/RTS are toggled, and no new toggle is allowed before about 18.05 s, by which
                // time the reopen below takes over.
                if (LastDataAtUtc.HasValue && elapsed > TimeSpan.FromSeconds(8) && (DateTime.UtcNow - _lastDtrResetUtc) > TimeSpan.FromSeconds(10))
                {
                    // The scale went quiet - toggle DTR/RTS to nudge the line back into streaming.
                    _lastDtrResetUtc = DateTime.UtcNow;
                    try
                    {
                        if (_serialPort != null && _serialPort.IsOpen)
                        {
                            _serialPort.DtrEnable = false; _serialPort.RtsEnable = false;
                            // The 25 ms low pulse blocks this timer thread.
                            Thread.Sleep(25);
                            _serialPort.DtrEnable = true; _serialPort.RtsEnable = true;
                            _serialPort.DiscardInBuffer();
                        }
                    }
                    catch (Exception ex) { LastError = ex.Message; CloseSerialPortOnly(); try { StatusChanged?.Invoke(this, false); } catch { } return; }
                }

                // TryOpenSerialPort clears LastDataAtUtc, so after this reopen neither quiet-line
                // branch fires again until data arrives.
                if (LastDataAtUtc.HasValue && elapsed > TimeSpan.FromSeconds(18))
                {
                    // Went quiet for a long while - reopen the port but keep trying.
                    TryOpenSerialPort();
                    return;
                }

                // We already know the working command -> keep sending it.
                if (_lockedCommand != null)
                {
                    // After 6 s of silence the lock is dropped; the next tick falls into probing,
                    // which starts again from the first command.
                    if (elapsed > TimeSpan.FromSeconds(6))
                    {
                        _lockedCommand = null;   // went quiet -> re-detect
                        _probeIndex = -1;
                        return;
                    }
                    SendRaw(_lockedCommand);
                    return;
                }

                // Data arrived shortly after the last probe -> that probe is the working command.
                if (_lastProbeSent != null && LastDataAtUtc.HasValue
                    && (DateTime.UtcNow - LastDataAtUtc.Value) < TimeSpan.FromMilliseconds(700))
                {
                    // Any byte within 700 ms of this tick locks the last probe. Example: "Q\r" is
                    // sent, a reply arrives 200 ms later, and the next tick locks Q.
                    _lockedCommand = _lastProbeSent;
                    return;
                }

                // Not locked yet -> probe for a command that makes the scale send weights.
                if (elapsed < TimeSpan.FromSeconds(2.5)) return; // probe only after ~2.5s without data
                _probeIndex = (_probeIndex + 1) % ProbeCommands.Length;
                _lastProbeSent = ProbeCommands[_probeIndex];
                SendRaw(_lastProbeSent);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Receive path
        // ---------------------------------------------------------------
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the SerialPort event thread, alongside the poll and flush timer threads.
            try
            {
                // A local copy is used because the poll thread may set the field to null
                // meanwhile.
                var port = _serialPort;
                if (port == null || !port.IsOpen) return;

                int n = port.BytesToRead;
                if (n <= 0) return;

                var data = new byte[n];
                int read = port.Read(data, 0, n);
                if (read <= 0) return;

                BytesReceived += read;
                LastDataAtUtc = DateTime.UtcNow;
                // Only the first 48 bytes of this chunk, as dash-separated hex pairs.
                LastHex = BitConverter.ToString(data, 0, Math.Min(read, 48));

                var done = new System.Collections.Generic.List<string>();
                lock (_lock)
                {
                    for (int i = 0; i < read; i++)
                    {
                        // The top bit is cleared before matching, so 0x8D counts as CR and 0xB1 as
                        // the digit '1'.
                        byte b = (byte)(data[i] & 0x7F);
                        if (b == 0x0D || b == 0x0A || b == 0x03) // CR, LF or ETX ends a frame
                        {
                            if (_buffer.Length > 0)
                            {
                                done.Add(_buffer.ToString());
                                _buffer.Clear();
                            }
                        }
                        else if (b == 0x02) // STX starts a new frame - hand on whatever came before
                        {
                            // STX closes the previous frame without being stored; other control
                            // bytes are dropped silently.
                            if (_buffer.Length > 0) { done.Add(_buffer.ToString()); _buffer.Clear(); }
                        }
                        else if (b >= 0x20 && b <= 0x7E)
                        {
                            _buffer.Append((char)b);
                            // A run of over 256 characters with no terminator is discarded whole.
                            if (_buffer.Length > 256) _buffer.Clear(); // noise - drop
                        }
                    }
                    // Rearmed on every chunk that leaves a tail, so the flush fires 180 ms after
                    // the last bytes.
                    if (_buffer.Length > 0)
                        _flushTimer?.Change(180, Timeout.Infinite); // some scales send no terminator - flush after a short pause
                }

                // Frames are processed outside the lock, so event handlers never run while _lock
                // is held.
                foreach (var frame in done)
                    ProcessFrame(frame);
            }
            catch { }
        }

        private void FlushPending()
        {
            // Takes the tail under the lock so it cannot interleave with a receive appending to
            // the buffer.
            string pending = null;
            lock (_lock)
            {
                if (_buffer.Length > 0)
                {
                    pending = _buffer.ToString();
                    _buffer.Clear();
                }
            }
            if (pending != null) ProcessFrame(pending);
        }

        private void ProcessFrame(string frame)
        {
            frame = frame.Trim();
            if (frame.Length == 0) return;
            // LastRaw is updated even for frames that do not parse.
            LastRaw = frame;
            if (!TryParseWeight(frame, out var kg, out bool stable)) return;

            CurrentWeight = kg;
            IsStable = stable;
            LastWeightAtUtc = DateTime.UtcNow;

            // Events fire for every parsed frame, not only when the weight changes; subscriber
            // exceptions are swallowed.
            try { WeightChanged?.Invoke(this, kg); } catch { }
            try { ReadingChanged?.Invoke(this, new ScaleReading { Weight = kg, Unit = "KG", IsStable = stable, Raw = frame }); } catch { }
        }

        // ---------------------------------------------------------------
        // Weight parsing - robust across the common digital scale formats
        // ---------------------------------------------------------------
        // Supports:  "0.125 kg"  "+ 1.250kg"  "W: 2.5 kg"  "ST,GS,+   1.250kg"  "1.250  kg"
        //            "0.453 lb"  "16 oz"  "453 g"  "WT=1.25,KG"  "S  D  0.725 kg" (unstable)
        public static bool TryParseWeight(string frame, out double kg, out bool stable)
        {
            // Defaults to stable so a false result carries no stale state.
            kg = 0; stable = true;
            if (string.IsNullOrWhiteSpace(frame)) return false;

            // Matches unsigned digit runs with an optional '.' fraction; a comma is not a decimal
            // mark, so "1,25" yields 1 and 25.
            var nums = Regex.Matches(frame, @"\d+(?:\.\d+)?");
            if (nums.Count == 0) return false;

            // Prefer the value that is a decimal number (has a '.') - plain numbers are usually
            // part of headers/IDs (ST,GS,048,W: 1.891kg ...). Then any number of 3+ digits,
            // otherwise the first one.
            Match chosen = null;
            foreach (Match m in nums)
                if (m.Value.Contains('.')) { chosen = m; break; }
            if (chosen == null)
                foreach (Match m in nums)
                    if (m.Value.Length >= 3) { chosen = m; break; }   // skip short codes
            // Example: in "ST,GS,048,W: 1.891kg" the decimal 1.891 wins over 048; in "ID 12 0453"
            // the four-digit 0453 wins; in "W 7" the only number, 7, is used.
            if (chosen == null) chosen = nums[0];
            bool hasDecimalPoint = chosen.Value.Contains('.');

            if (!double.TryParse(chosen.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
                return false;

            // negative sign?
            int before = chosen.Index - 1;
            while (before >= 0 && frame[before] == ' ') before--;
            // Only spaces are skipped backward, so "-  0.500kg" gives -0.5 while a '+' leaves the
            // value positive.
            if (before >= 0 && frame[before] == '-') w = -w;

            // unit right after the number
            int startAfter = chosen.Index + chosen.Length;
            // The unit must follow the number, with only whitespace between; in "WT=1.25,KG" the
            // comma blocks the match, and the decimal value stays kilograms.
            var unitMatch = Regex.Match(frame.Substring(startAfter), @"^\s*(kg|lb|oz|g)\b", RegexOptions.IgnoreCase);
            string unit = unitMatch.Success ? unitMatch.Groups[1].Value.ToLowerInvariant() : "";

            // No decimal point and no unit(whole integer grams) -> assume grams
            if (!hasDecimalPoint && unit == "") w = w / 1000.0;

            switch (unit)
            {
                case "g": w = w / 1000.0; break;
                // Example: "0.453 lb" gives 0.20548, rounded to 0.205; "16 oz" is a whole number
                // with a unit, so 16 × 0.0283495231 gives 0.4536, rounded to 0.454.
                case "lb": w = w * 0.45359237; break;
                case "oz": w = w * 0.0283495231; break;
                default: break; // kg stays kg
            }

            // Rounded to grams.
            kg = Math.Round(w, 3);

            // Stable flag - look at the first 6 chars for a stability marker:
            //   starts with US / UN / D          => unstable
            //   "S  D  0.725"                    => unstable
            //   "motion" / "dyn" anywhere        => unstable
            string head = frame.Length > 6 ? frame.Substring(0, 6) : frame;
            // Example: "S  D  0.725 kg" has head "S  D  " and matches the S-then-D test, so it is
            // unstable; "US,GS" or any frame holding "motion" or "dyn" is unstable too;
            // "ST,GS,+1.250kg" stays stable.
            stable = !Regex.IsMatch(head, @"^\s*(US|UN|D\b)", RegexOptions.IgnoreCase)
                     && !Regex.IsMatch(frame, @"motion|dyn", RegexOptions.IgnoreCase)
                     && !Regex.IsMatch(head, @"^\s*S\s+D\b", RegexOptions.IgnoreCase);

            return true;
        }

        // ---------------------------------------------------------------
        // Auto-detect - probes the port across common bauds / formats / protocols
        // ---------------------------------------------------------------
        public async Task<object> AutoDetectAsync(string portName)
        {
            // Stops the timers so the poll loop cannot reopen the port while probes hold it;
            // afterwards nothing reconnects until Connect is called again.
            Disconnect();

            // Listen phase: 7 bauds × 3 formats = 21 tries of 1.3 s, about 27 s at worst, with the
            // 7-odd format tried only here.
            var bauds = new int[] { 9600, 4800, 2400, 19200, 1200, 38400, 115200 };
            var formats = new (int bits, string parity)[] { (8, "none"), (7, "even"), (7, "odd") };
            var tried = new System.Collections.Generic.List<string>();
            // A one-element array serves as a shared error slot that Probe can write from inside
            // the lambda.
            var err = new string[] { "" };

            // Listen first (no polling) - most scales keep streaming on their own.
            foreach (var baud in bauds)
            foreach (var fmt in formats)
            {
                // Task.Run keeps Probe's blocking sleep loop off the caller's thread.
                var found = await Task.Run(() => Probe(portName, baud, fmt.bits, fmt.parity, null, 1300, tried, err));
                if (found != null) return found;
                // In the listen phase any open error (port busy, missing) ends detection at once,
                // since other settings would fail the same way.
                if (err[0].Length > 0) return new { ok = false, found = false, error = err[0], tried };
            }

            // Then the protocols that wait for a command and reply with one
            var polls = new (string name, string cmd)[] {
                ("toledo_poll", "W\r"), ("cas_poll", "Q\r"), ("sics", "SI\r\n"), ("dialog06", "\x05")
            };
            foreach (var baud in bauds)
            foreach (var fmt in formats.Take(2))
            {
                // Errors are not checked in the poll phase, so a failure there only ends that one
                // try.
                var found = await Task.Run(() => Probe(portName, baud, fmt.bits, fmt.parity, polls, 1800, tried, err));
                if (found != null) return found;
            }

            // tried lists every setting that opened, such as "9600 8N1" and "9600 7E1".
            return new
            {
                ok = false,
                found = false,
                error = "No readable weight data on " + portName + ". Check the cable, the COM port number and that the scale is switched on and set to RS-232 output.",
                tried
            };
        }

        // Open the port, optionally send poll commands, sniff for weight data.
        // Returns a detect object if a weight format was found.
        private object? Probe(string port, int baud, int bits, string parity,
                              (string name, string cmd)[] pollCmds, int listenMs,
                              System.Collections.Generic.List<string> tried, string[] err)
        {
            SerialPort probe = null;
            try
            {
                probe = new SerialPort(port, baud, ToParity(parity), bits, StopBits.One)
                {
                    ReadTimeout = 300,
                    WriteTimeout = 500,
                    Handshake = Handshake.None,
                    Encoding = Encoding.Latin1
                };
                probe.Open();
                try { probe.DtrEnable = true; probe.RtsEnable = true; } catch (System.IO.IOException) { }
                probe.DiscardInBuffer();

                // Added only after Open succeeds; parity's first letter upper-cased gives N, E or
                // O.
                tried.Add(baud + " " + bits + parity[0].ToString().ToUpper() + "1");

                var sample = new StringBuilder();
                var raw = new System.Collections.Generic.List<byte>();
                var end = DateTime.UtcNow.AddMilliseconds(listenMs);
                int pollIdx = 0;
                string usedProtocol = "generic";
                string curName = "";
                DateTime nextPoll = DateTime.UtcNow;

                while (DateTime.UtcNow < end)
                {
                    if (pollCmds != null && DateTime.UtcNow >= nextPoll)
                    {
                        var pc = pollCmds[pollIdx % pollCmds.Length]; pollIdx++;
                        probe.Write(pc.cmd);
                        curName = pc.name;
                        // Spacing is listenMs/(count+1): with 4 commands and 1800 ms that is 360
                        // ms, so about five sends go out, wrapping back to the first command.
                        nextPoll = DateTime.UtcNow.AddMilliseconds(listenMs / (pollCmds.Length + 1));
                    }

                    int n = probe.BytesToRead;
                    if (n > 0)
                    {
                        var buf = new byte[n];
                        int r = probe.Read(buf, 0, n);
                        for (int i = 0; i < r; i++) raw.Add(buf[i]);
                        // The protocol credited is the command sent most recently before the
                        // latest read that returned bytes.
                        if (pollCmds != null && curName != "") usedProtocol = curName;
                    }
                    // 30 ms between checks keeps the loop from spinning.
                    Thread.Sleep(30);
                }

                if (raw.Count == 0) return null;

                // Keep readable ASCII only (control chars become line breaks) to
                // decide whether this is really textual weight data or a wrong baud.
                int readable = 0;
                foreach (byte b in raw)
                {
                    byte ch = (byte)(b & 0x7F);
                    if (ch >= 0x20 && ch <= 0x7E || ch == 0x0D || ch == 0x0A || ch == 0x02 || ch == 0x03)
                    {
                        readable++;
                        sample.Append(ch >= 0x20 && ch <= 0x7E ? (char)ch : '\n');
                    }
                }
                // Bytes are masked to 7 bits; printable plus CR, LF, STX and ETX count as
                // readable. Example: 85 readable of 100 gives 0.85, below 0.9, so the try is
                // rejected.
                if ((double)readable / raw.Count < 0.9) return null; // mostly binary garbage -> wrong baud

                // Control bytes became '\n', so each frame is its own line; the first line that
                // parses wins.
                foreach (var line in sample.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (TryParseWeight(line.Trim(), out var kg, out bool stable))
                    {
                        // The fields mirror Connect's parameters so the caller can pass them back;
                        // stopBits is always 1 because only one stop bit is tried.
                        return new
                        {
                            ok = true,
                            found = true,
                            port,
                            baudRate = baud,
                            dataBits = bits,
                            parity,
                            stopBits = 1,
                            protocol = usedProtocol,
                            weight = kg,
                            sample = line.Trim(),
                            tried
                        };
                    }
                }
                return null; // got characters but not a weight format
            }
            catch (UnauthorizedAccessException)
            {
                // Setting err[0] is what makes the listen phase stop at once.
                err[0] = port + " is in use by another program (close any other scale / serial software).";
                return null;
            }
            catch (System.IO.FileNotFoundException)
            {
                err[0] = port + " does not exist on this PC.";
                return null;
            }
            catch (Exception ex)
            {
                err[0] = ex.Message;
                return null;
            }
            finally
            {
                // Runs on every path, so the port is free for the next try or for Connect.
                try { if (probe != null && probe.IsOpen) probe.Close(); } catch { }
                try { probe?.Dispose(); } catch { }
            }
        }

        private static string NormalizeParity(string p)
        {
            // Null, blank or unknown input gives "none"; "e"/"o" are accepted short forms.
            switch ((p ?? "").Trim().ToLowerInvariant())
            {
                case "even": case "e": return "even";
                case "odd": case "o": return "odd";
                default: return "none";
            }
        }

        /// <summary>
        /// Expects the normalized names; anything else maps to Parity.None.
        /// </summary>
        private static Parity ToParity(string p)
        {
            switch (p)
            {
                case "even": return Parity.Even;
                case "odd": return Parity.Odd;
                default: return Parity.None;
            }
        }

        /// <summary>
        /// Same as Disconnect: stops the timers, closes the port and raises StatusChanged with
        /// false.
        /// </summary>
        public void Dispose() => Disconnect();
    }
}
