// Stand-in for a serial weighing scale (the device ScaleService talks to). It sits on one end of a
// pseudo-terminal pair made by socat, whose other end the program opens as its scale port. Set to
// the generic protocol it streams a weight frame ten times a second; set to toledo_poll, cas_poll,
// sics or dialog06 it answers only that protocol's poll command (W, Q, SI, ENQ) with one frame in
// that scale family's format. Frames give the net weight in the unit it is set to (kg, g or lb),
// marked stable or in motion; "Z" zeroes the scale on its present load and "T" tares it. A
// pseudo-terminal carries bytes whatever the line settings, so the stand-in reads the baud rate
// the program's end was set to: at any other rate, as on a real line, it cannot make out what it
// receives and what it sends arrives garbled.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace KsaRestaurantPos.Stubs
{
    public sealed class ScaleDevice : IDisposable
    {
        private readonly SerialPort _port;
        private readonly string _hostPort;
        private readonly int _baudRate;
        private readonly string _protocol;
        private readonly StringBuilder _command = new StringBuilder();
        private readonly object _lock = new object();
        private readonly Timer? _streamTimer;
        private double _zero, _tare;
        // Set once a write fails (the line is gone) or on Dispose; nothing is written after that.
        private bool _gone;

        /// <summary>Kilograms on the platter.</summary>
        public double Load { get; set; }
        public bool InMotion { get; set; }
        /// <summary>kg, g or lb.</summary>
        public string Unit { get; set; } = "kg";
        /// <summary>The last command made out, without its line end; ENQ is spelled out.</summary>
        public string LastCommand { get; private set; } = "";

        public ScaleDevice(string portName, string hostPortName, int baudRate = 9600, string protocol = "generic")
        {
            _hostPort = hostPortName;
            _baudRate = baudRate;
            _protocol = protocol;
            _port = new SerialPort(portName, baudRate) { Encoding = Encoding.Latin1, WriteTimeout = 1000 };
            _port.DataReceived += OnDataReceived;
            _port.Open();
            if (protocol == "generic") _streamTimer = new Timer(_ => Send(Frame()), null, 100, 100);
        }

        private string? PollCommand => _protocol switch
        {
            "toledo_poll" => "W",
            "cas_poll" => "Q",
            "sics" => "SI",
            "dialog06" => "ENQ",
            _ => null
        };

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_lock)
            {
                if (_gone) return;
                byte[] data;
                try
                {
                    data = new byte[_port.BytesToRead];
                    data = data[.._port.Read(data, 0, data.Length)];
                }
                catch { return; }
                if (!LineMatches()) return;
                foreach (byte b in data)
                {
                    if (b == 0x05) Handle("ENQ");
                    else if (b == 0x0D || b == 0x0A)
                    {
                        if (_command.Length > 0) Handle(_command.ToString());
                        _command.Clear();
                    }
                    else _command.Append((char)b);
                }
            }
        }

        private void Handle(string command)
        {
            LastCommand = command;
            if (command == "Z") _zero = Load;
            else if (command == "T") _tare = Load - _zero;
            else if (command == PollCommand) Send(Frame());
        }

        private string Frame()
        {
            double kg = Load - _zero - _tare;
            double value = Math.Abs(Unit == "g" ? kg * 1000 : Unit == "lb" ? kg / 0.45359237 : kg);
            string weightText = value.ToString(Unit == "g" ? "0" : "0.000", CultureInfo.InvariantCulture);
            string sign = kg < 0 ? "-" : "+";
            bool stable = !InMotion;
            switch (_protocol)
            {
                case "sics":        // S S / S D, weight right-aligned, unit
                    return "S " + (stable ? "S " : "D ") + ((kg < 0 ? "-" : "") + weightText).PadLeft(10) + " " + Unit + "\r\n";
                case "dialog06":    // A&D: ST/US, signed zero-padded weight, unit
                    return (stable ? "ST," : "US,") + sign + weightText.PadLeft(8, '0') + " " + Unit + "\r\n";
                case "toledo_poll": // STX weight CR; "?" while the weight is not settled
                    return stable ? "\x02" + (kg < 0 ? "-" : "") + weightText + Unit + "\r" : "\x02?\r";
                default:            // CAS: ST/US, GS (gross) or NT (net of a tare), signed weight, unit
                    return (stable ? "ST," : "US,") + (_tare != 0 ? "NT," : "GS,") + sign + weightText.PadLeft(7) + Unit + "\r\n";
            }
        }

        private void Send(string frame)
        {
            lock (_lock)
            {
                if (_gone) return;
                var bytes = Encoding.Latin1.GetBytes(frame);
                // At the wrong baud rate each character is sampled across the wrong bit times:
                // little more than its top bits survives, behind a stop bit read as bit 7.
                if (!LineMatches())
                    for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(0x80 | bytes[i] >> 3);
                try { _port.Write(bytes, 0, bytes.Length); }
                catch { _gone = true; }
            }
        }

        // Linux speed codes (B1200 ... B115200) and the rates they stand for.
        private static readonly (uint Code, int Rate)[] Speeds =
        {
            (0x9, 1200), (0xB, 2400), (0xC, 4800), (0xD, 9600), (0xE, 19200), (0xF, 38400), (0x1001, 57600), (0x1002, 115200)
        };

        /// <summary>True when the program's end of the pair is set to this scale's baud rate.</summary>
        private bool LineMatches()
        {
            int fd = open(_hostPort, 0x100 | 0x800); // O_NOCTTY | O_NONBLOCK
            if (fd < 0) return false;
            try
            {
                var termios = new byte[64];
                if (tcgetattr(fd, termios) != 0) return false;
                uint code = cfgetospeed(termios);
                return Array.Exists(Speeds, s => s.Code == code && s.Rate == _baudRate);
            }
            finally { close(fd); }
        }

        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern uint cfgetospeed(byte[] termios);

        public void Dispose()
        {
            _streamTimer?.Dispose();
            lock (_lock)
            {
                _gone = true;
                _port.DataReceived -= OnDataReceived;
            }
            try { _port.Close(); } catch { }
        }
    }
}
