/*
 * ZATCA phase 2 e-invoicing for the till's zatca channels. Everything lives in one settings
 * document (settings/zatca): environment, API base URL, EGS unit details, the secp256k1 key, the
 * CSR, the compliance and production CSIDs with their secrets, the invoice counter (ICV) and the
 * previous invoice hash (PIH). Onboarding runs generate -> onboard (OTP) -> exchangeProduction,
 * which passes the compliance invoice check before it asks for the production CSID; submitInvoice
 * then builds, stamps (hash, XAdES signature, QR) and reports simplified invoices with the
 * production CSID, chaining each invoice to the hash of the last accepted one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using KsaRestaurantPos.Wpf.Services.Database;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace KsaRestaurantPos.Wpf.Services.Zatca;

public class ZatcaService
{
    public const string SandboxUrl = "https://gw-fatoora.zatca.gov.sa/e-invoicing/developer-portal";

    // The PIH of the first invoice: base64 of the hex SHA-256 of "0", as the ZATCA rules set it.
    private static readonly string FirstInvoiceHash = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("0")))));

    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private static readonly XNamespace Sig = "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2";
    private static readonly XNamespace Sac = "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2";
    private static readonly XNamespace Sbc = "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2";
    private static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";
    private static readonly XNamespace Xades = "http://uri.etsi.org/01903/v1.3.2#";

    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    private readonly DatabaseService _db;

    public ZatcaService(DatabaseService db)
    {
        _db = db;
    }

    public object GetStatus()
    {
        var s = Load();
        s.Remove("privateKey");
        (s["compliance"] as JsonObject)?.Remove("secret");
        (s["production"] as JsonObject)?.Remove("secret");
        return s;
    }

    public object Save(JsonElement patch)
    {
        var s = Load();
        Merge(s, JsonNode.Parse(patch.GetRawText()) as JsonObject ?? throw new ArgumentException("ZATCA settings patch must be an object"));
        Store(s);
        return GetStatus();
    }

    public object Generate(JsonElement payload)
    {
        var s = Load();
        var company = _db.GetDoc("settings", "app") is { } app && app.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            && d.TryGetProperty("company", out var c) && c.ValueKind == JsonValueKind.Object ? c : default;
        string Field(string name, string? companyKey, string fallback)
        {
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var v) && !string.IsNullOrWhiteSpace(v.GetString())) return v.GetString()!.Trim();
            if (companyKey != null && company.ValueKind == JsonValueKind.Object && company.TryGetProperty(companyKey, out var cv) && !string.IsNullOrWhiteSpace(cv.GetString())) return cv.GetString()!.Trim();
            return fallback;
        }

        string vat = Field("vatNumber", "vatNumber", "");
        if (vat.Length != 15) throw new InvalidOperationException("A 15-digit VAT number is needed (payload or company settings)");
        var egs = new JsonObject
        {
            ["commonName"] = Field("commonName", null, "EGS-" + vat),
            ["serialNumber"] = Field("serialNumber", null, "1-FenroDex|2-POS|3-" + Guid.NewGuid()),
            ["organizationIdentifier"] = vat,
            ["organizationUnitName"] = Field("organizationUnitName", "city", "Main Branch"),
            ["organizationName"] = Field("organizationName", "name", ""),
            ["countryName"] = Field("countryName", "country", "SA"),
            ["invoiceType"] = Field("invoiceType", null, "0100"),
            ["location"] = Field("location", "address", ""),
            ["industry"] = Field("industry", null, "Restaurant"),
        };
        if (string.IsNullOrEmpty((string?)egs["organizationName"])) throw new InvalidOperationException("An organization name is needed (payload or company settings)");
        string env = Field("environment", null, (string?)s["environment"] ?? "sandbox");
        string template = env == "production" ? "ZATCA-Code-Signing" : env == "simulation" ? "PREZATCA-Code-Signing" : "TSTZATCA-Code-Signing";

        var gen = new ECKeyPairGenerator("EC");
        gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, new SecureRandom()));
        var keys = gen.GenerateKeyPair();

        var subject = new X509Name(
            new[] { X509Name.C, X509Name.OU, X509Name.O, X509Name.CN },
            new[] { (string)egs["countryName"]!, (string)egs["organizationUnitName"]!, (string)egs["organizationName"]!, (string)egs["commonName"]! });
        var egsName = new X509Name(
            new[] { X509Name.Surname, X509Name.UID, X509Name.T, new DerObjectIdentifier("2.5.4.26"), X509Name.BusinessCategory },
            new[] { (string)egs["serialNumber"]!, vat, (string)egs["invoiceType"]!, (string)egs["location"]!, (string)egs["industry"]! });
        var ext = new X509ExtensionsGenerator();
        ext.AddExtension(new DerObjectIdentifier("1.3.6.1.4.1.311.20.2"), false, new DerPrintableString(template));
        ext.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DirectoryName, egsName)));
        var attrs = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(ext.Generate())));
        var csr = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHECDSA", keys.Private), subject, keys.Public, attrs);

        s["environment"] = env;
        s["egs"] = egs;
        s["privateKey"] = ToPem(keys.Private);
        s["csr"] = ToPem(csr);
        s.Remove("compliance");
        s.Remove("production");
        Store(s);
        return GetStatus();
    }

    public object GetCsr()
    {
        var csr = (string?)Load()["csr"];
        if (string.IsNullOrEmpty(csr)) throw new InvalidOperationException("No CSR yet: generate one first");
        return new { csr };
    }

    public async Task<object> OnboardAsync(JsonElement payload)
    {
        var s = Load();
        var csr = (string?)s["csr"];
        if (string.IsNullOrEmpty(csr)) throw new InvalidOperationException("No CSR yet: generate one first");
        string otp = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("otp", out var o) ? o.ToString().Trim() : "";
        if (otp.Length == 0) throw new InvalidOperationException("An OTP from the Fatoora portal is needed");

        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl(s) + "/compliance");
        req.Headers.Add("OTP", otp);
        req.Content = JsonContent(new { csr = Convert.ToBase64String(Encoding.UTF8.GetBytes(csr)) });
        var csid = await SendAsync(req, "compliance CSID");
        s["compliance"] = csid;
        s.Remove("production");
        Store(s);
        return new { requestId = (string?)csid["requestId"], dispositionMessage = (string?)csid["dispositionMessage"] };
    }

    public async Task<object> ExchangeProductionAsync(JsonElement payload)
    {
        var s = Load();
        if (s["compliance"] is not JsonObject compliance) throw new InvalidOperationException("No compliance CSID yet: onboard with an OTP first");
        // The API issues the production CSID only after the compliance CSID passed the compliance
        // invoice check: a sample simplified invoice stamped with the compliance certificate.
        var sample = Stamp(s, compliance, JsonSerializer.SerializeToElement(new { number = "SME00001", subtotal = 100m }));
        var check = new HttpRequestMessage(HttpMethod.Post, BaseUrl(s) + "/compliance/invoices");
        check.Headers.Authorization = Basic(compliance);
        check.Content = JsonContent(new { invoiceHash = sample.Hash, uuid = sample.Uuid, invoice = sample.Invoice });
        var checkRes = await _http.SendAsync(AddApiHeaders(check));
        string checkBody = await checkRes.Content.ReadAsStringAsync();
        if (!checkRes.IsSuccessStatusCode || (string?)TryParse(checkBody)?["reportingStatus"] != "REPORTED")
            throw new InvalidOperationException($"ZATCA compliance invoice check failed ({(int)checkRes.StatusCode}): {checkBody}");

        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl(s) + "/production/csids");
        req.Headers.Authorization = Basic(compliance);
        req.Content = JsonContent(new { compliance_request_id = (string?)compliance["requestId"] });
        var csid = await SendAsync(req, "production CSID");
        s["production"] = csid;
        Store(s);
        return new { requestId = (string?)csid["requestId"], dispositionMessage = (string?)csid["dispositionMessage"] };
    }

    public async Task<object> SubmitInvoiceAsync(JsonElement payload)
    {
        var s = Load();
        if (s["production"] is not JsonObject production) throw new InvalidOperationException("No production CSID yet: onboard and exchange for a production CSID first");
        var inv = payload.TryGetProperty("invoice", out var i) ? i : payload;
        var (invoice, hash, qr, uuid, icv) = Stamp(s, production, inv);

        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl(s) + "/invoices/reporting/single");
        req.Headers.Authorization = Basic(production);
        req.Headers.Add("Clearance-Status", "0");
        req.Content = JsonContent(new { invoiceHash = hash, uuid, invoice });
        var res = await _http.SendAsync(AddApiHeaders(req));
        string body = await res.Content.ReadAsStringAsync();
        var answer = TryParse(body);
        string? status = (string?)answer?["reportingStatus"];
        if (status == null) throw new InvalidOperationException($"ZATCA reporting failed ({(int)res.StatusCode}): {body}");
        if (res.IsSuccessStatusCode && status == "REPORTED")
        {
            s["counter"] = icv;
            s["previousHash"] = hash;
            Store(s);
        }
        return new { hash, qr, uuid, counter = icv, status, validationResults = answer!["validationResults"], invoice };
    }

    /// <summary>
    /// Builds the next simplified invoice (ICV and PIH from the settings) and stamps it with the
    /// CSID's certificate and the EGS key. Gives the stamped invoice as base64, its hash and QR.
    /// </summary>
    private static (string Invoice, string Hash, string Qr, string Uuid, long Icv) Stamp(JsonObject s, JsonObject csid, JsonElement inv)
    {
        var egs = s["egs"] as JsonObject ?? new JsonObject();
        string number = inv.TryGetProperty("number", out var n) ? n.ToString() : throw new ArgumentException("The invoice has no number");
        var now = DateTime.Now;
        string date = inv.TryGetProperty("date", out var dt) ? dt.GetString()! : now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string time = inv.TryGetProperty("time", out var tm) ? tm.GetString()! : now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        decimal rate = inv.TryGetProperty("vatRate", out var r) ? r.GetDecimal() : 15m;

        var lines = inv.TryGetProperty("lines", out var l) && l.ValueKind == JsonValueKind.Array ? l.EnumerateArray().ToList() : new();
        decimal net = lines.Count > 0
            ? lines.Sum(x => Math.Round(x.GetProperty("qty").GetDecimal() * x.GetProperty("price").GetDecimal(), 2))
            : inv.GetProperty("subtotal").GetDecimal();
        decimal vat = inv.TryGetProperty("vat", out var v) ? v.GetDecimal() : Math.Round(net * rate / 100m, 2, MidpointRounding.AwayFromZero);
        decimal total = net + vat;

        long icv = ((long?)s["counter"] ?? 0) + 1;
        string pih = (string?)s["previousHash"] ?? FirstInvoiceHash;
        string uuid = Guid.NewGuid().ToString();
        XElement Amount(string name, decimal value) => new XElement(Cbc + name, new XAttribute("currencyID", "SAR"), Money(value));
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc), new XAttribute(XNamespace.Xmlns + "ext", Ext),
            new XElement(Cbc + "ProfileID", "reporting:1.0"),
            new XElement(Cbc + "ID", number),
            new XElement(Cbc + "UUID", uuid),
            new XElement(Cbc + "IssueDate", date),
            new XElement(Cbc + "IssueTime", time),
            new XElement(Cbc + "InvoiceTypeCode", new XAttribute("name", "0200000"), "388"),
            new XElement(Cbc + "DocumentCurrencyCode", "SAR"),
            new XElement(Cbc + "TaxCurrencyCode", "SAR"),
            new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "ICV"), new XElement(Cbc + "UUID", icv)),
            new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "PIH"),
                new XElement(Cac + "Attachment", new XElement(Cbc + "EmbeddedDocumentBinaryObject", new XAttribute("mimeCode", "text/plain"), pih))),
            new XElement(Cac + "AccountingSupplierParty", new XElement(Cac + "Party",
                new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", (string?)egs["organizationIdentifier"]), new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))),
                new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", (string?)egs["organizationName"])))),
            new XElement(Cac + "TaxTotal", Amount("TaxAmount", vat),
                new XElement(Cac + "TaxSubtotal", Amount("TaxableAmount", net), Amount("TaxAmount", vat),
                    new XElement(Cac + "TaxCategory", new XElement(Cbc + "ID", "S"), new XElement(Cbc + "Percent", Money(rate))))),
            new XElement(Cac + "LegalMonetaryTotal", Amount("TaxExclusiveAmount", net), Amount("TaxInclusiveAmount", total), Amount("PayableAmount", total)),
            lines.Select((x, k) => new XElement(Cac + "InvoiceLine",
                new XElement(Cbc + "ID", k + 1),
                new XElement(Cbc + "InvoicedQuantity", x.GetProperty("qty").GetDecimal()),
                Amount("LineExtensionAmount", Math.Round(x.GetProperty("qty").GetDecimal() * x.GetProperty("price").GetDecimal(), 2)),
                new XElement(Cac + "Item", new XElement(Cbc + "Name", x.TryGetProperty("name", out var nm) ? nm.GetString() : "")),
                new XElement(Cac + "Price", Amount("PriceAmount", x.GetProperty("price").GetDecimal()))))));
        byte[] Bytes()
        {
            using var ms = new MemoryStream();
            xml.Save(ms, SaveOptions.DisableFormatting);
            return ms.ToArray();
        }

        // The invoice hash is the SHA-256 of the canonical form of the invoice as built so far,
        // which is what the signature's transforms give once they leave out UBLExtensions,
        // cac:Signature and the QR reference added below. As ZATCA's rules have it, the signature
        // value is the ECDSA signature of that hash with the EGS key; the CSID's certificate gives
        // the QR's public key and CA signature tags.
        byte[] digest = CanonicalDigest(Bytes());
        string hash = Convert.ToBase64String(digest);
        var key = (AsymmetricCipherKeyPair)new PemReader(new StringReader((string)s["privateKey"]!)).ReadObject();
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, key.Private);
        signer.BlockUpdate(digest, 0, digest.Length);
        string signature = Convert.ToBase64String(signer.GenerateSignature());
        var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String((string)csid["binarySecurityToken"]!))));

        var tlv = new MemoryStream();
        void Tag(int tag, byte[] value) { tlv.WriteByte((byte)tag); tlv.WriteByte((byte)value.Length); tlv.Write(value, 0, value.Length); }
        Tag(1, Encoding.UTF8.GetBytes((string?)egs["organizationName"] ?? ""));
        Tag(2, Encoding.UTF8.GetBytes((string?)egs["organizationIdentifier"] ?? ""));
        Tag(3, Encoding.UTF8.GetBytes(date + "T" + time));
        Tag(4, Encoding.UTF8.GetBytes(Money(total)));
        Tag(5, Encoding.UTF8.GetBytes(Money(vat)));
        Tag(6, Encoding.UTF8.GetBytes(hash));
        Tag(7, Encoding.UTF8.GetBytes(signature));
        Tag(8, SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded());
        Tag(9, cert.GetSignature());
        string qr = Convert.ToBase64String(tlv.ToArray());

        // XAdES signed properties. They declare their own namespaces, so their canonical form,
        // whose digest goes into SignedInfo, is the same alone and inside the invoice.
        XAttribute Algorithm(string uri) => new XAttribute("Algorithm", uri);
        object[] Digest(string value) => new object[] { new XElement(Ds + "DigestMethod", Algorithm("http://www.w3.org/2001/04/xmlenc#sha256")), new XElement(Ds + "DigestValue", value) };
        const string C14n = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
        var props = new XElement(Xades + "SignedProperties", new XAttribute(XNamespace.Xmlns + "xades", Xades), new XAttribute(XNamespace.Xmlns + "ds", Ds), new XAttribute("Id", "xadesSignedProperties"),
            new XElement(Xades + "SignedSignatureProperties", new XElement(Xades + "SigningTime", DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture)),
                new XElement(Xades + "SigningCertificate", new XElement(Xades + "Cert",
                    new XElement(Xades + "CertDigest", Digest(Convert.ToBase64String(SHA256.HashData(cert.GetEncoded())))),
                    new XElement(Xades + "IssuerSerial", new XElement(Ds + "X509IssuerName", cert.IssuerDN.ToString()), new XElement(Ds + "X509SerialNumber", cert.SerialNumber.ToString()))))));
        string propsDigest = Convert.ToBase64String(CanonicalDigest(Encoding.UTF8.GetBytes(props.ToString(SaveOptions.DisableFormatting))));

        // The stamp: the XAdES signature in UBLExtensions, the invoice's first child; then, after the
        // PIH, the QR reference and cac:Signature naming the signature.
        xml.Root!.AddFirst(new XElement(Ext + "UBLExtensions", new XElement(Ext + "UBLExtension",
            new XElement(Ext + "ExtensionURI", "urn:oasis:names:specification:ubl:dsig:enveloped:xades"),
            new XElement(Ext + "ExtensionContent", new XElement(Sig + "UBLDocumentSignatures",
                new XAttribute(XNamespace.Xmlns + "sig", Sig), new XAttribute(XNamespace.Xmlns + "sac", Sac), new XAttribute(XNamespace.Xmlns + "sbc", Sbc),
                new XElement(Sac + "SignatureInformation", new XElement(Cbc + "ID", "urn:oasis:names:specification:ubl:signature:1"),
                    new XElement(Sbc + "ReferencedSignatureID", "urn:oasis:names:specification:ubl:signature:Invoice"),
                    new XElement(Ds + "Signature", new XAttribute(XNamespace.Xmlns + "ds", Ds), new XAttribute("Id", "signature"),
                        new XElement(Ds + "SignedInfo",
                            new XElement(Ds + "CanonicalizationMethod", Algorithm(C14n)),
                            new XElement(Ds + "SignatureMethod", Algorithm("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256")),
                            new XElement(Ds + "Reference", new XAttribute("Id", "invoiceSignedData"), new XAttribute("URI", ""),
                                new XElement(Ds + "Transforms",
                                    new[] { "ext:UBLExtensions", "cac:Signature", "cac:AdditionalDocumentReference[cbc:ID='QR']" }.Select(part => new XElement(Ds + "Transform",
                                        Algorithm("http://www.w3.org/TR/1999/REC-xpath-19991116"), new XElement(Ds + "XPath", $"not(//ancestor-or-self::{part})"))),
                                    new XElement(Ds + "Transform", Algorithm(C14n))),
                                Digest(hash)),
                            new XElement(Ds + "Reference", new XAttribute("Type", "http://www.w3.org/2000/09/xmldsig#SignatureProperties"), new XAttribute("URI", "#xadesSignedProperties"), Digest(propsDigest))),
                        new XElement(Ds + "SignatureValue", signature),
                        new XElement(Ds + "KeyInfo", new XElement(Ds + "X509Data", new XElement(Ds + "X509Certificate", Convert.ToBase64String(cert.GetEncoded())))),
                        new XElement(Ds + "Object", new XElement(Xades + "QualifyingProperties", new XAttribute(XNamespace.Xmlns + "xades", Xades), new XAttribute("Target", "signature"), props)))))))));
        xml.Root.Element(Cac + "AccountingSupplierParty")!.AddBeforeSelf(
            new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "QR"),
                new XElement(Cac + "Attachment", new XElement(Cbc + "EmbeddedDocumentBinaryObject", new XAttribute("mimeCode", "text/plain"), qr))),
            new XElement(Cac + "Signature", new XElement(Cbc + "ID", "urn:oasis:names:specification:ubl:signature:Invoice"),
                new XElement(Cbc + "SignatureMethod", "urn:oasis:names:specification:ubl:dsig:enveloped:xades")));
        return (Convert.ToBase64String(Bytes()), hash, qr, uuid, icv);
    }

    // SHA-256 over the canonical form (C14N) of an XML text.
    private static byte[] CanonicalDigest(byte[] xml)
    {
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(new MemoryStream(xml));
        return c14n.GetDigestedOutput(SHA256.Create());
    }

    private JsonObject Load()
    {
        if (_db.GetDoc("settings", "zatca") is { } doc && doc.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            return JsonNode.Parse(data.GetRawText())!.AsObject();
        return new JsonObject { ["environment"] = "sandbox", ["baseUrl"] = SandboxUrl, ["counter"] = 0L, ["previousHash"] = FirstInvoiceHash };
    }

    private void Store(JsonObject s) => _db.PutDoc("settings", "zatca", s.ToJsonString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    private static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (name, value) in patch.ToList())
        {
            if (value is JsonObject inner && target[name] is JsonObject existing) Merge(existing, inner);
            else target[name] = value?.DeepClone();
        }
    }

    private static string BaseUrl(JsonObject s) => ((string?)s["baseUrl"] ?? SandboxUrl).TrimEnd('/');

    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    private static string ToPem(object o)
    {
        var sw = new StringWriter();
        new PemWriter(sw).WriteObject(o);
        return sw.ToString();
    }

    private static StringContent JsonContent(object body) => new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static AuthenticationHeaderValue Basic(JsonObject csid) =>
        new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{(string?)csid["binarySecurityToken"]}:{(string?)csid["secret"]}")));

    private static HttpRequestMessage AddApiHeaders(HttpRequestMessage req)
    {
        req.Headers.Add("Accept-Version", "V2");
        req.Headers.Add("Accept-Language", "en");
        return req;
    }

    private static JsonObject? TryParse(string body)
    {
        try { return JsonNode.Parse(body) as JsonObject; } catch { return null; }
    }

    /// <summary>
    /// Sends a CSID request and keeps what the API answers: request id, disposition, the
    /// binary security token (the certificate) and its secret.
    /// </summary>
    private static async Task<JsonObject> SendAsync(HttpRequestMessage req, string what)
    {
        var res = await _http.SendAsync(AddApiHeaders(req));
        string body = await res.Content.ReadAsStringAsync();
        var answer = TryParse(body);
        if (!res.IsSuccessStatusCode || string.IsNullOrEmpty((string?)answer?["binarySecurityToken"]))
            throw new InvalidOperationException($"ZATCA {what} request failed ({(int)res.StatusCode}): {body}");
        return new JsonObject
        {
            ["requestId"] = answer!["requestID"]?.ToString(),
            ["dispositionMessage"] = (string?)answer["dispositionMessage"],
            ["binarySecurityToken"] = (string?)answer["binarySecurityToken"],
            ["secret"] = (string?)answer["secret"],
        };
    }
}
