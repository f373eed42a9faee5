// Stand-in for the ZATCA e-invoicing (Fatoora) API that ZatcaService calls. An in-process HTTP
// server on 127.0.0.1 whose URL goes into the ZATCA base URL setting. It hands out one-time OTPs
// the way the Fatoora portal does, and answers POST /compliance (OTP header and a base64 PEM CSR
// whose signature must verify; issues a certificate for the CSR's key signed by its own CA key),
// POST /production/csids (only for its own compliance credentials and their request id) and
// POST /invoices/reporting/single (only with its own production credentials, and only REPORTED
// when the SHA-256 of the sent invoice matches the invoiceHash sent with it and, after a CSID's
// first report, the invoice's PIH is the hash of the invoice reported before it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace KsaRestaurantPos.Stubs
{
    public sealed class ZatcaApiServer : IDisposable
    {
        private sealed class Csid
        {
            public long RequestId;
            public string Secret = "";
            public X509Certificate Cert = null!;
            public string? LastHash;
        }

        private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        private readonly HttpListener _listener = new HttpListener();
        private readonly AsymmetricCipherKeyPair _caKey;
        private readonly HashSet<string> _otps = new HashSet<string>();
        private readonly Dictionary<string, Csid> _compliance = new Dictionary<string, Csid>();
        private readonly Dictionary<string, Csid> _production = new Dictionary<string, Csid>();
        private long _lastRequestId = 1234567890;

        /// <summary>Base URL to put in the ZATCA baseUrl setting, e.g. http://127.0.0.1:PORT.</summary>
        public string Url { get; }

        public ZatcaApiServer()
        {
            var gen = new ECKeyPairGenerator("EC");
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, new SecureRandom()));
            _caKey = gen.GenerateKeyPair();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>A fresh six-digit one-time password, as the Fatoora portal gives a taxpayer.</summary>
        public string IssueOtp()
        {
            string otp = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            lock (_otps) _otps.Add(otp);
            return otp;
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

        private void Handle(HttpListenerContext ctx)
        {
            int code;
            object answer;
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var json = JsonNode.Parse(body) as JsonObject ?? new JsonObject();
                lock (_otps)
                {
                    (code, answer) = ctx.Request.HttpMethod != "POST" ? (405, Error("Method not allowed"))
                        : ctx.Request.Url!.AbsolutePath switch
                        {
                            "/compliance" => Compliance(ctx.Request.Headers["OTP"], json),
                            "/production/csids" => Production(ctx.Request.Headers["Authorization"], json),
                            "/invoices/reporting/single" => Report(ctx.Request.Headers["Authorization"], json),
                            _ => (404, Error("Not found")),
                        };
                }
            }
            catch (Exception ex)
            {
                (code, answer) = (400, Error(ex.Message));
            }
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private (int, object) Compliance(string? otp, JsonObject json)
        {
            if (string.IsNullOrEmpty(otp) || !_otps.Remove(otp)) return (400, Error("Invalid-OTP"));
            var pem = Encoding.UTF8.GetString(Convert.FromBase64String((string?)json["csr"] ?? ""));
            if (new PemReader(new StringReader(pem)).ReadObject() is not Pkcs10CertificationRequest csr || !csr.Verify())
                return (400, Error("Invalid-CSR"));
            return Issue(_compliance, csr.GetCertificationRequestInfo().Subject, csr.GetPublicKey());
        }

        private (int, object) Production(string? auth, JsonObject json)
        {
            var csid = Lookup(_compliance, auth);
            if (csid == null) return (401, Error("Unauthorized"));
            if (json["compliance_request_id"]?.ToString() != csid.RequestId.ToString()) return (400, Error("Invalid-Request-ID"));
            return Issue(_production, csid.Cert.SubjectDN, csid.Cert.GetPublicKey());
        }

        private (int, object) Report(string? auth, JsonObject json)
        {
            var csid = Lookup(_production, auth);
            if (csid == null) return (401, Error("Unauthorized"));
            var invoice = Convert.FromBase64String((string?)json["invoice"] ?? "");
            string hash = Convert.ToBase64String(SHA256.HashData(invoice));
            // After its first report, each invoice of a CSID must carry the previous one's hash as PIH.
            string? pih = XDocument.Load(new MemoryStream(invoice)).Descendants(Cac + "AdditionalDocumentReference")
                .Where(e => (string?)e.Element(Cbc + "ID") == "PIH").Select(e => e.Descendants(Cbc + "EmbeddedDocumentBinaryObject").FirstOrDefault()?.Value).FirstOrDefault();
            string? error = hash != (string?)json["invoiceHash"] ? "The invoice hash does not match the invoice"
                : csid.LastHash != null && pih != csid.LastHash ? "The PIH is not the hash of the previous invoice" : null;
            bool match = error == null;
            if (match) csid.LastHash = hash;
            var errors = match ? new object[0] : new object[] { new { type = "ERROR", code = "invoiceHash_INVALID", category = "HASH", message = error, status = "ERROR" } };
            return (match ? 200 : 400, new
            {
                validationResults = new { infoMessages = new object[0], warningMessages = new object[0], errorMessages = errors, status = match ? "PASS" : "ERROR" },
                reportingStatus = match ? "REPORTED" : "NOT_REPORTED",
            });
        }

        private (int, object) Issue(Dictionary<string, Csid> store, X509Name subject, AsymmetricKeyParameter key)
        {
            var gen = new X509V3CertificateGenerator();
            long id = ++_lastRequestId;
            gen.SetSerialNumber(BigInteger.ValueOf(id));
            gen.SetIssuerDN(new X509Name("CN=Stand-in ZATCA CA"));
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(key);
            var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", _caKey.Private));
            // As the real API does, the token is the base64 of the certificate's base64 DER text.
            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(cert.GetEncoded())));
            var csid = new Csid { RequestId = id, Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), Cert = cert };
            store[token] = csid;
            return (200, new { requestID = id, dispositionMessage = "ISSUED", binarySecurityToken = token, secret = csid.Secret, errors = (object?)null });
        }

        private static Csid? Lookup(Dictionary<string, Csid> store, string? auth)
        {
            if (auth == null || !auth.StartsWith("Basic ")) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':', 2);
            return pair.Length == 2 && store.TryGetValue(pair[0], out var csid) && csid.Secret == pair[1] ? csid : null;
        }

        private static object Error(string message) => new { code = message, message };

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
