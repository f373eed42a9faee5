// Stand-in for the ZATCA e-invoicing (Fatoora) API that ZatcaService calls. An in-process HTTP
// server on 127.0.0.1 whose URL goes into the ZATCA base URL setting. It hands out one-time OTPs
// the way the Fatoora portal does, and answers POST /compliance (OTP header and a base64 PEM CSR
// whose signature must verify; issues a certificate for the CSR's key signed by its own CA key),
// POST /compliance/invoices (with its own compliance credentials), POST /production/csids (only
// for its own compliance credentials and their request id, once they passed the compliance invoice
// check) and POST /invoices/reporting/single (only with its own production credentials). An
// invoice passes only when it carries its stamp: the invoiceHash sent with it and the signature's
// invoice digest are the SHA-256 of the canonical (C14N) invoice less UBLExtensions, cac:Signature
// and the QR reference; the signature value verifies with the certificate this server issued for
// the credentials, which is the one in KeyInfo and whose digest the signed properties (digest in
// SignedInfo) carry; the QR's hash and signature tags are those; and, after a CSID's first
// accepted invoice, the PIH is the hash of the invoice accepted before it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml;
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
    public sealed class ZatcaApiServer : LoopbackHttpServer
    {
        private sealed class Csid
        {
            public long RequestId;
            public string Secret = "";
            public X509Certificate Cert = null!;
            public string? LastHash;
            public bool Passed;
        }

        private static readonly (string, string)[] Namespaces =
        {
            ("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"),
            ("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"),
            ("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"),
            ("ds", "http://www.w3.org/2000/09/xmldsig#"),
            ("xades", "http://uri.etsi.org/01903/v1.3.2#"),
        };

        private readonly AsymmetricCipherKeyPair _caKey;
        private readonly HashSet<string> _otps = new HashSet<string>();
        private readonly Dictionary<string, Csid> _compliance = new Dictionary<string, Csid>();
        private readonly Dictionary<string, Csid> _production = new Dictionary<string, Csid>();
        private long _lastRequestId = 1234567890;

        public ZatcaApiServer()
        {
            var gen = new ECKeyPairGenerator("EC");
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, new SecureRandom()));
            _caKey = gen.GenerateKeyPair();
        }

        /// <summary>A fresh six-digit one-time password, as the Fatoora portal gives a taxpayer.</summary>
        public string IssueOtp()
        {
            string otp = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            lock (_otps) _otps.Add(otp);
            return otp;
        }

        protected override void Handle(HttpListenerContext ctx)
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
                            "/compliance/invoices" => Report(Lookup(_compliance, ctx.Request.Headers["Authorization"]), json),
                            "/production/csids" => Production(ctx.Request.Headers["Authorization"], json),
                            "/invoices/reporting/single" => Report(Lookup(_production, ctx.Request.Headers["Authorization"]), json),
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
            if (!csid.Passed) return (400, Error("Missing-ComplianceSteps", "The compliance invoice check has not passed for this CSID"));
            return Issue(_production, csid.Cert.SubjectDN, csid.Cert.GetPublicKey());
        }

        private (int, object) Report(Csid? csid, JsonObject json)
        {
            if (csid == null) return (401, Error("Unauthorized"));
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(Convert.FromBase64String((string?)json["invoice"] ?? "")));
            var ns = new XmlNamespaceManager(doc.NameTable);
            foreach (var (prefix, uri) in Namespaces) ns.AddNamespace(prefix, uri);
            string? Text(string xpath) => doc.SelectSingleNode(xpath, ns)?.InnerText;
            string? pih = Text("//cac:AdditionalDocumentReference[cbc:ID='PIH']//cbc:EmbeddedDocumentBinaryObject");
            string? invoiceDigest = Text("//ds:Reference[@Id='invoiceSignedData']/ds:DigestValue"), propsDigest = Text("//ds:Reference[@URI='#xadesSignedProperties']/ds:DigestValue");
            string? signature = Text("//ds:SignatureValue"), cert = Text("//ds:KeyInfo//ds:X509Certificate"), certDigest = Text("//xades:CertDigest/ds:DigestValue");
            string? props = doc.SelectSingleNode("//xades:SignedProperties", ns)?.OuterXml;
            var qr = Convert.FromBase64String(Text("//cac:AdditionalDocumentReference[cbc:ID='QR']//cbc:EmbeddedDocumentBinaryObject") ?? "");
            var tags = new Dictionary<int, string>();
            for (int i = 0; i + 1 < qr.Length; i += 2 + qr[i + 1]) tags[qr[i]] = Encoding.UTF8.GetString(qr, i + 2, qr[i + 1]);

            // The invoice hash, from the canonical form of what the signature's transforms leave.
            foreach (var part in doc.SelectNodes("//ext:UBLExtensions | //cac:Signature | //cac:AdditionalDocumentReference[cbc:ID='QR']", ns)!.Cast<XmlNode>().ToList())
                part.ParentNode!.RemoveChild(part);
            string hash = Digest(doc);
            var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
            verifier.Init(false, csid.Cert.GetPublicKey());
            var digest = Convert.FromBase64String(hash);
            verifier.BlockUpdate(digest, 0, digest.Length);
            bool signed = cert == Convert.ToBase64String(csid.Cert.GetEncoded()) && signature != null && verifier.VerifySignature(Convert.FromBase64String(signature))
                && props != null && propsDigest == Digest(new MemoryStream(Encoding.UTF8.GetBytes(props))) && certDigest == Convert.ToBase64String(SHA256.HashData(csid.Cert.GetEncoded()));

            var (code, error) = hash != (string?)json["invoiceHash"] || hash != invoiceDigest ? ("invoiceHash_INVALID", "The invoice hash does not match the canonical invoice")
                : !signed ? ("signature_INVALID", "The signature does not verify with the certificate issued for these credentials")
                : tags.GetValueOrDefault(6) != hash || tags.GetValueOrDefault(7) != signature ? ("qrCode_INVALID", "The QR code does not carry the invoice's hash and signature")
                // After its first accepted invoice, each invoice of a CSID must carry the previous one's hash as PIH.
                : csid.LastHash != null && pih != csid.LastHash ? ("invoicePIH_INVALID", "The PIH is not the hash of the previous invoice") : (null, null);
            bool match = error == null;
            if (match) (csid.LastHash, csid.Passed) = (hash, true);
            var errors = match ? new object[0] : new object[] { new { type = "ERROR", code, category = "KSA", message = error, status = "ERROR" } };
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

        // SHA-256 over the canonical form (C14N) of an XML document or text.
        private static string Digest(object xml)
        {
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(xml);
            return Convert.ToBase64String(c14n.GetDigestedOutput(SHA256.Create()));
        }

        private static object Error(string code, string? message = null) => new { code, message = message ?? code };
    }
}
