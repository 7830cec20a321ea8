/*
 * Drives the shared service's diagnostics and detailed-report endpoints over HTTP. It covers
 * saving the alert config and listing new certificates, fixing a certificate chain, detailed
 * document and certificate reports, reading CRL distribution points, and moving the watched
 * folder. All classes in the collection share one service process, so an alert config or watch
 * path saved here stays in effect for later tests. ChainFixTests calls ChainFixService directly on
 * a certificate whose issuer exists only in memory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

[Collection("service")]
public class ServiceJobTests(ServiceFixture fixture)
{
    private readonly HttpClient _client = fixture.Client;

    [Fact]
    public async Task Alert_config_is_saved_and_new_certificates_are_those_not_in_it()
    {
        // Saving an empty list first makes the test signer appear as new, whatever an earlier test
        // saved.
        await _client.PostAsJsonAsync("/diagnostics/alert-config", new { certs = Array.Empty<object>() });
        var before = await _client.GetFromJsonAsync<JsonElement>("/diagnostics/alert-config/new-certs");
        Assert.Contains(before.EnumerateArray(), c => c.GetProperty("subjectCN").GetString() == "MiriVo Test Signer");
        // Every serial just reported as new is saved back, so the next new-certs call must return
        // an empty list.
        var save = await _client.PostAsJsonAsync("/diagnostics/alert-config", new { certs = before.EnumerateArray().Select(c => new { serial = c.GetProperty("serial").GetString() }) });
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);
        var loaded = await _client.GetFromJsonAsync<JsonElement>("/diagnostics/alert-config");
        Assert.False(string.IsNullOrEmpty(loaded.GetProperty("updatedAt").GetString()));
        Assert.Empty((await _client.GetFromJsonAsync<JsonElement>("/diagnostics/alert-config/new-certs")).EnumerateArray());
    }

    [Fact]
    public async Task Chain_fix_completes_the_chain_of_a_certificate_under_an_issuing_ca_this_machine_lacks()
    {
        // Only the thumbprint is needed here. ServiceFixture has already put this certificate into
        // the service's user store.
        var thumbprint = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(Hosts.Bytes("chain.p12"), "").Thumbprint;
        var fix = await (await _client.PostAsync($"/diagnostics/chain-fix/{thumbprint}", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The platform's chain builder already fetches the issuing CA from the AIA URL, so the
        // service finds the chain complete.
        Assert.True(fix.GetProperty("chainOk").GetBoolean());
        // A complete chain is reported as status 1 together with chainOk.
        Assert.Equal(1, fix.GetProperty("status").GetInt32());
        // A thumbprint that matches no stored certificate gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/diagnostics/chain-fix/00", null)).StatusCode);
    }

    [Fact]
    public async Task Detailed_document_and_certificate_reports()
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(TestFiles.SignedPdf(false)), "file", "signed.pdf" }, { new StringContent("pdf"), "docType" } };
        var doc = await (await _client.PostAsync("/api/v2/verify-doc", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(doc.GetProperty("allValid").GetBoolean());
        // The "both" method asks OCSP as well as CRL. The test then checks the OCSP part of the
        // report for the revoked certificate.
        using var certForm = new MultipartFormDataContent { { new ByteArrayContent(Hosts.Bytes("revoked.crt")), "file", "revoked.crt" }, { new StringContent("both"), "method" } };
        var cert = await (await _client.PostAsync("/api/v2/verify-cert-detail", certForm)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(cert.GetProperty("overallValid").GetBoolean());
        Assert.Equal("revoked", cert.GetProperty("ocspResult").GetProperty("status").GetString());
    }

    /// <summary>
    /// In the first case the first point holds the CA's CRL, so the answer is "good" whatever the
    /// second point holds. In the second case the only point names the CA certificate file rather
    /// than a CRL, so the answer is "unreachable".
    /// </summary>
    [Theory]
    [InlineData("good", "ca.crl", "other.crl")]
    [InlineData("unreachable", "ca.crt")]
    public async Task Detailed_certificate_crl_check_reads_the_first_point_and_needs_a_crl_there(string expected, params string[] files)
    {
        // A certificate naming one distribution point per file on the local CA's HTTP folder.
        var points = files.Select(f => new Org.BouncyCastle.Asn1.X509.DistributionPoint(new Org.BouncyCastle.Asn1.X509.DistributionPointName(new Org.BouncyCastle.Asn1.X509.GeneralNames(
            new Org.BouncyCastle.Asn1.X509.GeneralName(Org.BouncyCastle.Asn1.X509.GeneralName.UniformResourceIdentifier, Hosts.Get("MIRIVO_ROOT_CA_BASE_URL") + "/" + f))), null, null)).ToArray();
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=MiriVo CRL Points", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        // The CRL distribution points are encoded with BouncyCastle and added as a non-critical
        // extension under 2.5.29.31.
        request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509Extension("2.5.29.31", new Org.BouncyCastle.Asn1.X509.CrlDistPoint(points).GetDerEncoded(), false));
        // The certificate is valid from a day before to a day after now.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var form = new MultipartFormDataContent { { new ByteArrayContent(cert.RawData), "file", "points.crt" }, { new StringContent("crl"), "method" } };
        var report = await (await _client.PostAsync("/api/v2/verify-cert-detail", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(expected, report.GetProperty("crlResult").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Watch_path_moves_the_folder_watcher()
    {
        // The folder lies under the service's home and does not exist yet. The service itself must
        // create it.
        var folder = Path.Combine(fixture.Service.Home, "watched");
        var response = await _client.PostAsJsonAsync("/diagnostics/watch-path", new { path = folder });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(Directory.Exists(folder));
        // An empty path is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/diagnostics/watch-path", new { path = "" })).StatusCode);
    }
}

public class ChainFixTests
{
    [Fact]
    public async Task A_certificate_whose_issuer_is_nowhere_to_be_had_is_not_reported_complete()
    {
        using var caKey = System.Security.Cryptography.RSA.Create(2048);
        using var leafKey = System.Security.Cryptography.RSA.Create(2048);
        var sha256 = System.Security.Cryptography.HashAlgorithmName.SHA256;
        var pkcs1 = System.Security.Cryptography.RSASignaturePadding.Pkcs1;
        var caRequest = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=MiriVo Absent CA", caKey, sha256, pkcs1);
        caRequest.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(2));
        // The leaf is signed by a CA that is never saved or published anywhere, with serial bytes
        // 1, 2, 3, 4.
        using var leaf = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=MiriVo Orphan", leafKey, sha256, pkcs1)
            .Create(ca, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1, 2, 3, 4 });
        var fix = await new ZalvaRia.Services.ChainFixService().FixChainAsync(leaf);
        Assert.False(fix.ChainOk);
        // An unbuildable chain comes back as status 0 with ChainOk false.
        Assert.Equal(0, fix.Status);
    }
}
