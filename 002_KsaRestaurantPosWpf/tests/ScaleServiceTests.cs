using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using KsaRestaurantPos.Stubs;
using KsaRestaurantPos.Wpf.Services.Hardware;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    /// <summary>
    /// A serial line: a pseudo-terminal pair from socat. The program opens A as its serial port;
    /// the device (the scale stand-in, or a test reading the pole display) sits on B.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("pty-").FullName;
        private Process _socat = null!;
        public string A => Path.Combine(_dir, "a");
        public string B => Path.Combine(_dir, "b");

        public PtyPair() => Start();

        public void Start()
        {
            _socat = Process.Start(new ProcessStartInfo("socat", $"-d -d pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}") { RedirectStandardError = true })!;
            _socat.BeginErrorReadLine();
            for (int i = 0; i < 250 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(20);
            Assert.True(File.Exists(A) && File.Exists(B), "socat made no pseudo-terminal pair");
        }

        /// <summary>Pulls the cable: both ends hang up and the port names go.</summary>
        public void Stop()
        {
            _socat.Kill();
            _socat.WaitForExit();
            File.Delete(A);
            File.Delete(B);
        }

        public void Dispose()
        {
            if (!_socat.HasExited) Stop();
            Directory.Delete(_dir, true);
        }
    }

    public class ScaleServiceTests
    {
        private static BlockingCollection<ScaleReading> Readings(ScaleService scale)
        {
            var readings = new BlockingCollection<ScaleReading>();
            scale.ReadingChanged += (s, r) => readings.Add(r);
            return readings;
        }

        /// <summary>The first item, in the order raised, that matches.</summary>
        private static T Next<T>(BlockingCollection<T> items, Func<T, bool> match)
        {
            var end = DateTime.UtcNow.AddSeconds(6);
            while (items.TryTake(out var item, (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds)))
                if (match(item)) return item;
            throw new TimeoutException("nothing matching was raised in time");
        }

        [Fact]
        public void Generic_StreamedFrames_GiveStableAndMovingReadingsInKilograms()
        {
            using var pair = new PtyPair();
            using var device = new ScaleDevice(pair.B, pair.A) { Load = 1.25, InMotion = true };
            using var scale = new ScaleService();
            var readings = Readings(scale);

            Assert.True(scale.Connect(pair.A, 9600), scale.LastError);
            Assert.Equal("US,GS,+  1.250kg", Next(readings, r => !r.IsStable).Raw);

            device.InMotion = false;
            Assert.Equal(1.25, Next(readings, r => r.IsStable).Weight);

            device.Unit = "lb";
            var pounds = Next(readings, r => r.Raw.EndsWith("lb"));
            Assert.Equal(("ST,GS,+  2.756lb", 1.25, "KG"), (pounds.Raw, pounds.Weight, pounds.Unit));
            Assert.Equal(1.25, scale.CurrentWeight);
        }

        [Theory]
        [InlineData("sics", "sics", "SI", "SI\\r\\n")]
        // Generic probes W, then Q; the CAS scale answers Q, which is then kept.
        [InlineData("generic", "cas_poll", "Q", "Q\\r")]
        public void PolledScale_IsSentItsOwnPollCommand(string protocol, string scaleProtocol, string command, string activeCommand)
        {
            using var pair = new PtyPair();
            using var device = new ScaleDevice(pair.B, pair.A, 9600, scaleProtocol) { Load = 0.75 };
            using var scale = new ScaleService();
            var readings = Readings(scale);

            Assert.True(scale.Connect(pair.A, 9600, protocol: protocol), scale.LastError);
            Assert.Equal(0.75, Next(readings, r => true).Weight);
            Next(readings, r => true);

            Assert.Equal(command, device.LastCommand);
            Assert.Equal(activeCommand, scale.ActiveCommand);
        }

        // Connecting again on the open port at the same baud with two stop bits sets the line to
        // them (CSTOPB in the port's termios c_cflag). This pseudo-terminal refuses parity, so the
        // stop bits stand for the framing here.
        [Fact]
        public void Connect_AgainWithOtherFraming_AppliesItToTheOpenPort()
        {
            using var pair = new PtyPair();
            using var scale = new ScaleService();
            Assert.True(scale.Connect(pair.A, 9600), scale.LastError);
            Assert.Equal(0u, ControlFlags(pair.A) & 0x40);

            Assert.True(scale.Connect(pair.A, 9600, 8, "none", 2), scale.LastError);
            Assert.Equal(0x40u, ControlFlags(pair.A) & 0x40);
        }

        private static uint ControlFlags(string port)
        {
            int fd = open(port, 0x100 | 0x800); // O_NOCTTY | O_NONBLOCK
            Assert.True(fd >= 0);
            try
            {
                var termios = new byte[64];
                Assert.Equal(0, tcgetattr(fd, termios));
                return BitConverter.ToUInt32(termios, 8);
            }
            finally { close(fd); }
        }

        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);

        [Fact]
        public void ZeroAndTare_ReachTheScale()
        {
            using var pair = new PtyPair();
            using var device = new ScaleDevice(pair.B, pair.A) { Load = 0.2 };
            using var scale = new ScaleService();
            var readings = Readings(scale);
            Assert.True(scale.Connect(pair.A, 9600), scale.LastError);
            Next(readings, r => r.Weight == 0.2);

            Assert.True(scale.Zero());
            Assert.Equal("ST,GS,+  0.000kg", Next(readings, r => r.Weight == 0).Raw);
            device.Load = 1.45;
            Next(readings, r => r.Weight == 1.25);

            Assert.True(scale.Tare());
            Assert.Equal("ST,NT,+  0.000kg", Next(readings, r => r.Weight == 0).Raw);
        }

        // A pseudo-terminal takes no 7-bit formats, so the listen phase ends at its second try
        // (9600 7E1); the scale streams at 9600 8N1, found at the first.
        [Fact]
        public async Task AutoDetect_FindsTheStreamingScalesLineSettings()
        {
            using var pair = new PtyPair();
            using var device = new ScaleDevice(pair.B, pair.A) { Load = 1.5 };
            using var scale = new ScaleService();

            var found = JsonSerializer.SerializeToElement(await scale.AutoDetectAsync(pair.A));

            Assert.True(found.GetProperty("found").GetBoolean(), found.ToString());
            Assert.Equal((9600, 8, "none", "generic", 1.5, "ST,GS,+  1.500kg"),
                (found.GetProperty("baudRate").GetInt32(), found.GetProperty("dataBits").GetInt32(), found.GetProperty("parity").GetString(),
                 found.GetProperty("protocol").GetString(), found.GetProperty("weight").GetDouble(), found.GetProperty("sample").GetString()));
        }

        [Fact]
        public void LostScale_RaisesStatusChangedFalse_AndTheReconnectRaisesTrue()
        {
            using var pair = new PtyPair();
            var device = new ScaleDevice(pair.B, pair.A, 9600, "dialog06") { Load = 0.5 };
            using var scale = new ScaleService();
            var readings = Readings(scale);
            var status = new BlockingCollection<bool>();
            scale.StatusChanged += (s, connected) => status.Add(connected);

            Assert.True(scale.Connect(pair.A, 9600, protocol: "dialog06"), scale.LastError);
            Assert.True(Next(status, c => true));
            Next(readings, r => r.Weight == 0.5);

            device.Dispose();
            pair.Stop();
            Assert.False(Next(status, c => true));
            Assert.False(scale.IsConnected);

            pair.Start();
            using var back = new ScaleDevice(pair.B, pair.A, 9600, "dialog06") { Load = 0.8 };
            Assert.True(Next(status, c => true));
            Next(readings, r => r.Weight == 0.8);
        }
    }
}
