using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using KsaRestaurantPos.Stubs;
using KsaRestaurantPos.Wpf.Services.Zatca;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    [Collection("DatabaseService")]
    public class ZatcaServiceTests
    {
        private const string Vat = "310175397400003";
        private const string Serial = "1-FenroDex|2-POS|3-till-1";

        private static JsonElement J(object o) => JsonSerializer.SerializeToElement(o);

        /// <summary>A service on a store whose company settings carry the seller's name and VAT number.</summary>
        private static ZatcaService NewService(TestStore store, string? baseUrl = null)
        {
            var company = new { name = "Palm Court Restaurant", nameAr = "مطعم النخيل", vatNumber = Vat, address = "Olaya St, Riyadh", city = "Riyadh", country = "SA", currency = "SAR" };
            store.Db.PutDoc("settings", "app", JsonSerializer.Serialize(new { id = "app", company }), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true);
            var zatca = new ZatcaService(store.Db);
            if (baseUrl != null) zatca.Save(J(new { baseUrl }));
            return zatca;
        }

        private static async Task<ZatcaService> Onboarded(TestStore store, ZatcaApiServer api)
        {
            var zatca = NewService(store, api.Url);
            zatca.Generate(J(new { serialNumber = Serial }));
            await zatca.OnboardAsync(J(new { otp = api.IssueOtp() }));
            await zatca.ExchangeProductionAsync(J(new { }));
            return zatca;
        }

        /// <summary>Posts to the stand-in directly with the stored credentials of a CSID.</summary>
        private static async Task<string> Post(ZatcaApiServer api, string path, JsonElement csid, object body)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, api.Url + path) { Content = new StringContent(JsonSerializer.Serialize(body)) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{csid.GetProperty("binarySecurityToken")}:{csid.GetProperty("secret")}")));
            using var http = new HttpClient();
            return await (await http.SendAsync(req)).Content.ReadAsStringAsync();
        }

        [Fact]
        public void Generate_then_GetCsr_gives_a_signed_csr_with_the_onboarding_fields()
        {
            using var store = new TestStore("Sqlite");
            var zatca = NewService(store);

            zatca.Generate(J(new { serialNumber = Serial, organizationUnitName = "Riyadh Branch" }));
            var pem = J(zatca.GetCsr()).GetProperty("csr").GetString()!;

            var csr = Assert.IsType<Pkcs10CertificationRequest>(new PemReader(new StringReader(pem)).ReadObject());
            Assert.True(csr.Verify());
            Assert.Equal(SecObjectIdentifiers.SecP256k1, ((ECPublicKeyParameters)csr.GetPublicKey()).PublicKeyParamSet);
            var subject = csr.GetCertificationRequestInfo().Subject;
            Assert.Equal(new[] { "SA", "Riyadh Branch", "Palm Court Restaurant" }, new[] { subject.GetValueList(X509Name.C)[0], subject.GetValueList(X509Name.OU)[0], subject.GetValueList(X509Name.O)[0] });
            var ext = csr.GetRequestedExtensions();
            Assert.Equal("TSTZATCA-Code-Signing", DerPrintableString.GetInstance(ext.GetExtensionParsedValue(new DerObjectIdentifier("1.3.6.1.4.1.311.20.2"))).GetString());
            var egs = X509Name.GetInstance(GeneralNames.GetInstance(ext.GetExtensionParsedValue(X509Extensions.SubjectAlternativeName)).GetNames()[0].Name);
            Assert.Equal(Vat, egs.GetValueList(X509Name.UID)[0]);
            Assert.Equal(Serial, egs.GetValueList(X509Name.Surname)[0]);
            Assert.Equal("0100", egs.GetValueList(X509Name.T)[0]);
            Assert.Equal("Olaya St, Riyadh", egs.GetValueList(new DerObjectIdentifier("2.5.4.26"))[0]);

            // save merges into the nested EGS details; status never shows the private key.
            var status = J(zatca.Save(J(new { egs = new { location = "King Fahd Rd" } })));
            Assert.Equal("King Fahd Rd", status.GetProperty("egs").GetProperty("location").GetString());
            Assert.Equal(Vat, status.GetProperty("egs").GetProperty("organizationIdentifier").GetString());
            Assert.False(status.TryGetProperty("privateKey", out _));
        }

        [Fact]
        public async Task Onboard_then_ExchangeProduction_stores_the_csids_the_api_issues()
        {
            using var api = new ZatcaApiServer();
            using var store = new TestStore("Sqlite");
            var zatca = await Onboarded(store, api);

            var stored = store.Db.GetDoc("settings", "zatca")!.Value.GetProperty("data");
            var compliance = stored.GetProperty("compliance");
            var production = stored.GetProperty("production");
            Assert.NotEqual(compliance.GetProperty("requestId").GetString(), production.GetProperty("requestId").GetString());
            Assert.False(string.IsNullOrEmpty(production.GetProperty("secret").GetString()));
            // The production certificate is issued for the key of the CSR.
            var token = production.GetProperty("binarySecurityToken").GetString()!;
            var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(Encoding.UTF8.GetString(Convert.FromBase64String(token))));
            var csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(stored.GetProperty("csr").GetString()!)).ReadObject();
            Assert.Equal(csr.GetPublicKey(), cert.GetPublicKey());

            var status = JsonSerializer.Serialize(zatca.GetStatus());
            Assert.DoesNotContain("secret", status);
            Assert.DoesNotContain("privateKey", status);
            Assert.Contains(token, status);
        }

        [Fact]
        public async Task SubmitInvoice_reports_chained_invoices_with_their_qr()
        {
            using var api = new ZatcaApiServer();
            using var store = new TestStore("Sqlite");
            var zatca = await Onboarded(store, api);

            var first = J(await zatca.SubmitInvoiceAsync(J(new { invoice = new { number = "MAIN/SAL/0001", date = "2026-03-01", time = "12:45:00",
                lines = new[] { new { name = "Chicken Biryani", qty = 2, price = 25.00 }, new { name = "Tea", qty = 1, price = 5.00 } } } })));
            // The stand-in reports only stamped invoices, and the second only when its PIH is the first one's hash.
            var second = J(await zatca.SubmitInvoiceAsync(J(new { invoice = new { number = "MAIN/SAL/0002", subtotal = 100 } })));
            Assert.Equal("REPORTED", first.GetProperty("status").GetString());
            Assert.Equal("REPORTED", second.GetProperty("status").GetString());
            var status = J(zatca.GetStatus());
            Assert.Equal(2, status.GetProperty("counter").GetInt64());
            Assert.Equal(second.GetProperty("hash").GetString(), status.GetProperty("previousHash").GetString());

            var qr = Convert.FromBase64String(first.GetProperty("qr").GetString()!);
            var tags = new Dictionary<int, byte[]>();
            for (int i = 0; i < qr.Length; i += 2 + qr[i + 1]) tags.Add(qr[i], qr[(i + 2)..(i + 2 + qr[i + 1])]);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, tags.Keys);
            string Text(int tag) => Encoding.UTF8.GetString(tags[tag]);
            Assert.Equal(new[] { "Palm Court Restaurant", Vat, "2026-03-01T12:45:00", "63.25", "8.25", first.GetProperty("hash").GetString() },
                new[] { Text(1), Text(2), Text(3), Text(4), Text(5), Text(6) });
            var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
            verifier.Init(false, PublicKeyFactory.CreateKey(tags[8]));
            var digest = Convert.FromBase64String(Text(6));
            verifier.BlockUpdate(digest, 0, digest.Length);
            Assert.True(verifier.VerifySignature(Convert.FromBase64String(Text(7))));

            // The stamped invoice, altered after stamping, no longer matches its hash.
            var altered = Encoding.UTF8.GetString(Convert.FromBase64String(first.GetProperty("invoice").GetString()!)).Replace(">63.25<", ">6.25<");
            var production = store.Db.GetDoc("settings", "zatca")!.Value.GetProperty("data").GetProperty("production");
            Assert.Contains("invoiceHash_INVALID", await Post(api, "/invoices/reporting/single", production,
                new { invoiceHash = first.GetProperty("hash").GetString(), uuid = first.GetProperty("uuid").GetString(), invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(altered)) }));

            // A report the API refuses leaves the counter and the previous hash where they were.
            zatca.Save(J(new { previousHash = first.GetProperty("hash").GetString() }));
            var refused = J(await zatca.SubmitInvoiceAsync(J(new { invoice = new { number = "MAIN/SAL/0003", subtotal = 10, vat = 1.5 } })));
            Assert.Equal("NOT_REPORTED", refused.GetProperty("status").GetString());
            Assert.Equal(2, J(zatca.GetStatus()).GetProperty("counter").GetInt64());
        }

        [Fact]
        public async Task Wrong_otp_early_invoice_and_early_production_csid_are_refused()
        {
            using var api = new ZatcaApiServer();
            using var store = new TestStore("Sqlite");
            var zatca = NewService(store, api.Url);
            zatca.Generate(J(new { serialNumber = Serial }));
            api.IssueOtp();

            var otp = await Assert.ThrowsAsync<InvalidOperationException>(() => zatca.OnboardAsync(J(new { otp = "000000" })));
            Assert.Contains("Invalid-OTP", otp.Message);
            var invoice = await Assert.ThrowsAsync<InvalidOperationException>(() => zatca.SubmitInvoiceAsync(J(new { invoice = new { number = "MAIN/SAL/0001", subtotal = 10 } })));
            Assert.Contains("production CSID", invoice.Message);
            var status = J(zatca.GetStatus());
            Assert.False(status.TryGetProperty("compliance", out _));
            Assert.Equal(0, status.GetProperty("counter").GetInt64());

            // No production CSID before the compliance CSID passed the compliance invoice check.
            await zatca.OnboardAsync(J(new { otp = api.IssueOtp() }));
            var compliance = store.Db.GetDoc("settings", "zatca")!.Value.GetProperty("data").GetProperty("compliance");
            Assert.Contains("Missing-ComplianceSteps", await Post(api, "/production/csids", compliance, new { compliance_request_id = compliance.GetProperty("requestId").GetString() }));
        }
    }
}
