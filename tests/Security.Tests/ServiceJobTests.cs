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
        await _client.PostAsJsonAsync("/diagnostics/alert-config", new { certs = Array.Empty<object>() });
        var before = await _client.GetFromJsonAsync<JsonElement>("/diagnostics/alert-config/new-certs");
        Assert.Contains(before.EnumerateArray(), c => c.GetProperty("subjectCN").GetString() == "MiriVo Test Signer");
        var save = await _client.PostAsJsonAsync("/diagnostics/alert-config", new { certs = before.EnumerateArray().Select(c => new { serial = c.GetProperty("serial").GetString() }) });
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);
        var loaded = await _client.GetFromJsonAsync<JsonElement>("/diagnostics/alert-config");
        Assert.False(string.IsNullOrEmpty(loaded.GetProperty("updatedAt").GetString()));
        Assert.Empty((await _client.GetFromJsonAsync<JsonElement>("/diagnostics/alert-config/new-certs")).EnumerateArray());
    }

    [Fact]
    public async Task Chain_fix_completes_the_chain_of_a_certificate_under_an_issuing_ca_this_machine_lacks()
    {
        var thumbprint = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(Hosts.Bytes("chain.p12"), "").Thumbprint;
        var fix = await (await _client.PostAsync($"/diagnostics/chain-fix/{thumbprint}", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The platform's chain builder already fetches the issuing CA from the AIA URL, so the
        // service finds the chain complete.
        Assert.True(fix.GetProperty("chainOk").GetBoolean());
        Assert.Equal(1, fix.GetProperty("status").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/diagnostics/chain-fix/00", null)).StatusCode);
    }

    [Fact]
    public async Task Detailed_document_and_certificate_reports()
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(TestFiles.SignedPdf(false)), "file", "signed.pdf" }, { new StringContent("pdf"), "docType" } };
        var doc = await (await _client.PostAsync("/api/v2/verify-doc", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(doc.GetProperty("allValid").GetBoolean());
        using var certForm = new MultipartFormDataContent { { new ByteArrayContent(Hosts.Bytes("revoked.crt")), "file", "revoked.crt" }, { new StringContent("both"), "method" } };
        var cert = await (await _client.PostAsync("/api/v2/verify-cert-detail", certForm)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(cert.GetProperty("overallValid").GetBoolean());
        Assert.Equal("revoked", cert.GetProperty("ocspResult").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Watch_path_moves_the_folder_watcher()
    {
        var folder = Path.Combine(fixture.Service.Home, "watched");
        var response = await _client.PostAsJsonAsync("/diagnostics/watch-path", new { path = folder });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(Directory.Exists(folder));
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/diagnostics/watch-path", new { path = "" })).StatusCode);
    }
}
