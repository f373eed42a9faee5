// Shared part of the in-process server stand-ins (CloudSyncServer, ZatcaApiServer): an
// HttpListener on a free port of 127.0.0.1 that hands each request to the stand-in's Handle on a
// thread-pool task until it is disposed.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace KsaRestaurantPos.Stubs
{
    public abstract class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Base URL of the stand-in, e.g. http://127.0.0.1:PORT.</summary>
        public string Url { get; }

        protected LoopbackHttpServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        protected abstract void Handle(HttpListenerContext ctx);

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
