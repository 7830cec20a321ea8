/*
 * Posts JSON jobs to the root endpoint of the shared, signing-enabled service and checks the
 * answers. The jobs cover healCheck, signHash, signPdf and verifyCms, verifyXml and verifyPdf.
 * Signatures are checked with the public key of the signer from hosts.env. SigningApiGateTests
 * starts its own service without MIRIVO_ENABLE_SIGNING_API to show the job endpoint is absent
 * while healCheck still answers. UserStoreTests reads the current user's store directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests;

[Collection("service")]
public class SignJobTests(ServiceFixture fixture)
{
    private readonly HttpClient _client = fixture.Client;

    /// <summary>
    /// A job that fails still answers 200 and reports status -1 in the body, so the expected HTTP
    /// code is checked separately from the body.
    /// </summary>
    private async Task<JsonElement> Post(object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _client.PostAsJsonAsync("/", body);
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task HealCheck_answers()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("/healCheck");
        Assert.Equal(1, body.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task SignHash_signs_the_hash_with_the_store_certificate()
    {
        var hash = SHA256.HashData("document body"u8.ToArray());
        // The raw 32-byte SHA-256 digest is sent base64-encoded. The returned signature must
        // verify as PKCS#1 v1.5 over that digest.
        var body = await Post(new { RequestID = "r1", Type = "signHash", Data = Convert.ToBase64String(hash), CertSerial = Hosts.Get("MIRIVO_SIGNER_SERIAL") });
        Assert.Equal(1, body.GetProperty("status").GetInt32());
        using var cert = Hosts.Signer();
        var signature = Convert.FromBase64String(body.GetProperty("data").GetString()!);
        Assert.True(cert.GetRSAPublicKey()!.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public async Task SignHash_with_bad_base64_fails_with_status_minus_one()
    {
        var body = await Post(new { Type = "signHash", Data = "not base64!", CertSerial = Hosts.Get("MIRIVO_SIGNER_SERIAL") });
        Assert.Equal(-1, body.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task SignPdf_refuses_a_page_range_it_cannot_read()
    {
        // The PDF has a single page, and the job asks for "1,2-4". It must fail with status -1 and
        // a message mentioning the page range.
        var body = await Post(new { Type = "signPdf", Data = Convert.ToBase64String(TestFiles.Pdf("pages")), CertSerial = Hosts.Get("MIRIVO_SIGNER_SERIAL"), SigOptions = new { PageRange = "1,2-4" } });
        Assert.Equal(-1, body.GetProperty("status").GetInt32());
        Assert.Contains("page range", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Unknown_or_missing_type_is_a_bad_request()
    {
        // An unknown type and a missing type are both refused with HTTP 400, not with status -1.
        await Post(new { Type = "signFax", Data = "" }, HttpStatusCode.BadRequest);
        await Post(new { Data = "" }, HttpStatusCode.BadRequest);
    }

    [Theory]
    [InlineData("verifyCms", "cms")]
    [InlineData("verifyXml", "xml")]
    [InlineData("verifyPdf", "pdf")]
    public async Task Verify_reports_the_signer(string type, string kind)
    {
        var file = kind switch { "cms" => TestFiles.SignedCms("hello"), "xml" => TestFiles.SignedXml(), _ => TestFiles.SignedPdf(false) };
        var body = await Post(new { Type = type, Data = Convert.ToBase64String(file) });
        Assert.Equal(1, body.GetProperty("totalSigs").GetInt32());
        var signer = body.GetProperty("signers")[0];
        Assert.Equal("MiriVo Test Signer", signer.GetProperty("name").GetString());
        Assert.True(signer.GetProperty("integrityOk").GetBoolean());
    }

    [Fact]
    public async Task Verify_detects_a_changed_pdf()
    {
        var pdf = TestFiles.SignedPdf(false);
        var text = System.Text.Encoding.Latin1.GetString(pdf);
        // "/Reason(" is 8 characters long, so at + 8 is the 't' of "test". Writing 'b' there turns
        // the reason into "best" inside the signed bytes.
        var at = text.IndexOf("/Reason(test)", StringComparison.Ordinal);
        pdf[at + 8] = (byte)'b';
        var body = await Post(new { Type = "verifyPdf", Data = Convert.ToBase64String(pdf) });
        Assert.False(body.GetProperty("signers")[0].GetProperty("integrityOk").GetBoolean());
    }
}

public class SigningApiGateTests
{
    [Fact]
    public async Task Signing_is_absent_unless_enabled_but_healCheck_answers()
    {
        // The default constructor passes no environment, so the signing API stays off.
        using var service = new ServiceProcess();
        Assert.Equal(HttpStatusCode.NotFound, (await service.Client.PostAsJsonAsync("/", new { Type = "signHash", Data = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await service.Client.GetAsync("/healCheck")).StatusCode);
    }
}

public class UserStoreTests
{
    [Fact]
    public void Hosts_start_puts_the_test_signer_with_its_key_into_the_users_store()
    {
        // The README's start runs the service as this user: signHash finds its certificate here.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        using var signer = Hosts.Signer();
        Assert.Contains(store.Certificates.Find(X509FindType.FindByThumbprint, signer.Thumbprint, false), c => c.HasPrivateKey);
    }
}
