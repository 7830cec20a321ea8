/*
 * Uploads files as multipart forms to the shared service's /api/v2 routes and checks the JSON
 * reports. The checks cover overall state and reason codes, OCSP and CRL answers from the local
 * responders, timestamp inspection, certificate comparison, the trust store and PDF report
 * rendering. Upload requires HTTP 200 on every route, so results show in the report fields rather
 * than in status codes. InternalApiKeyTests start their own server-mode services to check the
 * X-Internal-Api-Key header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Security.Tests;

[Collection("service")]
public class VerifyJobTests(ServiceFixture fixture)
{
    private readonly HttpClient _client = fixture.Client;

    private async Task<JsonElement> Upload(string route, params (string Field, byte[] Bytes, string Name)[] files)
    {
        using var form = new MultipartFormDataContent();
        // Each tuple becomes one form part, with its own field name and file name.
        foreach (var (field, bytes, name) in files) form.Add(new ByteArrayContent(bytes), field, name);
        var response = await _client.PostAsync("/api/v2/" + route, form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static string State(JsonElement report) => report.GetProperty("overall").GetProperty("state").GetString()!;

    [Fact]
    public async Task Verify_passes_a_signed_pdf_and_keeps_verify_state_in_step()
    {
        var report = await Upload("verify", ("file", TestFiles.SignedPdf(false), "signed.pdf"));
        Assert.Equal("PASS", State(report));
        // verifyState and verifyErrorCode must agree with the overall result: PASS and OK for a
        // good signature.
        Assert.Equal("PASS", report.GetProperty("verifyState").GetString());
        Assert.Equal("OK", report.GetProperty("verifyErrorCode").GetString());
        Assert.Equal("MiriVo Test Signer", report.GetProperty("certificates")[0].GetProperty("issuedTo").GetProperty("displayName").GetString());
    }

    [Fact]
    public async Task Verify_of_an_unsigned_pdf_reports_no_signature()
    {
        var report = await Upload("verify", ("file", TestFiles.Pdf("plain"), "plain.pdf"));
        Assert.Equal("NO_SIGNATURE", State(report));
        Assert.Equal("NO_SIGNATURE", report.GetProperty("verifyErrorCode").GetString());
    }

    [Fact]
    public async Task Empty_uploads_get_the_empty_file_answer()
    {
        // These three routes answer an empty upload with reasonCode EMPTY_FILE. The check-ocsp
        // route is only required to return at least one warning.
        foreach (var route in new[] { "verify", "verify-cert", "inspect-timestamp" })
            Assert.Equal("EMPTY_FILE", (await Upload(route, ("file", Array.Empty<byte>(), "empty.pdf"))).GetProperty("overall").GetProperty("reasonCode").GetString());
        Assert.NotEmpty((await Upload("check-ocsp", ("file", Array.Empty<byte>(), "empty.crt"))).GetProperty("warnings").EnumerateArray());
    }

    [Fact]
    public async Task Report_pdf_renders_the_verify_result()
    {
        var report = await Upload("verify", ("file", TestFiles.SignedCms("report me"), "signed.p7s"));
        // The JSON report of a signed CMS is posted back unchanged. The answer must start with
        // "%PDF" and parse with at least one page.
        var response = await _client.PostAsJsonAsync("/api/v2/report/pdf", report);
        var pdf = await response.Content.ReadAsByteArrayAsync();
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        var reader = new iTextSharp.text.pdf.PdfReader(pdf);
        Assert.True(reader.NumberOfPages >= 1);
    }

    [Fact]
    public async Task Verify_cert_passes_the_signer_and_fails_the_revoked_one()
    {
        Assert.Equal("PASS", State(await Upload("verify-cert", ("file", Hosts.Bytes("signer.crt"), "signer.crt"))));
        var revoked = await Upload("verify-cert", ("file", Hosts.Bytes("revoked.crt"), "revoked.crt"));
        Assert.Equal("FAIL", State(revoked));
        // A revoked certificate fails overall with reason code CERT_REVOKED.
        Assert.Equal("CERT_REVOKED", revoked.GetProperty("overall").GetProperty("reasonCode").GetString());
    }

    [Theory]
    [InlineData("check-ocsp", "signer.crt", "GOOD")]
    [InlineData("check-ocsp", "revoked.crt", "REVOKED")]
    [InlineData("check-crl", "signer.crt", "GOOD")]
    [InlineData("check-crl", "revoked.crt", "REVOKED")]
    public async Task Revocation_checks_ask_the_local_responders(string route, string file, string expected)
    {
        var response = await Upload(route, ("file", Hosts.Bytes(file), file));
        // Both routes must first find the issuer. The verdict sits in result.result as GOOD or
        // REVOKED.
        Assert.True(response.GetProperty("issuerResolved").GetBoolean());
        Assert.Equal(expected, response.GetProperty("result").GetProperty("result").GetString());
    }

    [Fact]
    public async Task Inspect_timestamp_reads_the_embedded_token()
    {
        var report = await Upload("inspect-timestamp", ("file", TestFiles.SignedPdf(true), "stamped.pdf"));
        Assert.Equal("PASS", State(report));
        var ts = report.GetProperty("timestamps")[0];
        // The token's message imprint must match the signed data, and its genTime must be present.
        Assert.True(ts.GetProperty("messageImprintMatch").GetBoolean());
        Assert.False(string.IsNullOrEmpty(ts.GetProperty("genTime").GetString()));
        // A signed PDF without a timestamp answers NO_TIMESTAMP.
        Assert.Equal("NO_TIMESTAMP", (await Upload("inspect-timestamp", ("file", TestFiles.SignedPdf(false), "plain.pdf"))).GetProperty("overall").GetProperty("reasonCode").GetString());
    }

    [Fact]
    public async Task Inspect_timestamp_answers_a_file_that_is_not_a_pdf_as_malformed()
    {
        // A CMS file and five random bytes are both reported as MALFORMED_FILE with reason
        // UNSUPPORTED_FORMAT.
        foreach (var (bytes, name) in new[] { (TestFiles.SignedCms("not a pdf"), "signed.p7s"), (new byte[] { 1, 2, 3, 4, 5 }, "random.bin") })
        {
            var overall = (await Upload("inspect-timestamp", ("file", bytes, name))).GetProperty("overall");
            Assert.Equal("MALFORMED_FILE", overall.GetProperty("state").GetString());
            Assert.Equal("UNSUPPORTED_FORMAT", overall.GetProperty("reasonCode").GetString());
        }
    }

    [Fact]
    public async Task Compare_certs_lists_the_differing_fields()
    {
        // The two certificates come from the same CA, so the issuer field matches and the serial
        // number differs. The same certificate on both sides must match overall.
        var diff = await Upload("compare-certs", ("fileA", Hosts.Bytes("signer.crt"), "a.crt"), ("fileB", Hosts.Bytes("revoked.crt"), "b.crt"));
        Assert.False(diff.GetProperty("overallMatch").GetBoolean());
        var fields = diff.GetProperty("fields").EnumerateArray().ToDictionary(f => f.GetProperty("field").GetString()!, f => f.GetProperty("match").GetBoolean());
        Assert.True(fields["issuer"]);
        Assert.False(fields["serialNumber"]);
        Assert.True((await Upload("compare-certs", ("fileA", Hosts.Bytes("signer.crt"), "a.crt"), ("fileB", Hosts.Bytes("signer.crt"), "b.crt"))).GetProperty("overallMatch").GetBoolean());
    }

    [Fact]
    public async Task Trust_store_lists_the_test_root()
    {
        var store = await _client.GetFromJsonAsync<JsonElement>("/api/v2/trust-store");
        // The trust store must list the local test root among its anchors.
        Assert.Contains(store.GetProperty("anchors").EnumerateArray(),
            a => a.GetProperty("certificate").GetProperty("issuedTo").GetProperty("displayName").GetString() == "MiriVo Test Root CA");
    }
}

public class InternalApiKeyTests
{
    [Fact]
    public async Task Server_mode_needs_the_internal_key()
    {
        const string key = "0123456789abcdef0123456789abcdef";
        using var service = new ServiceProcess(new Dictionary<string, string> { ["MIRIVO_DEPLOYMENT_MODE"] = "server", ["MIRIVO_INTERNAL_API_KEY"] = key });
        // Without the header, both a v2 route and the token PIN change route answer 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client.GetAsync("/api/v2/trust-store")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client.PostAsJsonAsync("/diagnostics/tokens/" + Hosts.Get("MIRIVO_TOKEN_SERIAL") + "/pin/change", new { })).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/v2/trust-store");
        // The key in upper case is refused, so the header must match the configured key exactly,
        // including case.
        wrong.Headers.Add("X-Internal-Api-Key", key.ToUpperInvariant());
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client.SendAsync(wrong)).StatusCode);
        var right = new HttpRequestMessage(HttpMethod.Get, "/api/v2/trust-store");
        right.Headers.Add("X-Internal-Api-Key", key);
        Assert.Equal(HttpStatusCode.OK, (await service.Client.SendAsync(right)).StatusCode);
    }

    [Fact]
    public void Server_mode_without_a_key_refuses_to_start()
    {
        // Server mode with no key set stops at startup with exit code 78 and names the missing
        // variable.
        using var service = new ServiceProcess(new Dictionary<string, string> { ["MIRIVO_DEPLOYMENT_MODE"] = "server" }, waitForStart: false);
        Assert.Equal(78, service.WaitForExit());
        Assert.Contains("Server mode requires MIRIVO_INTERNAL_API_KEY", service.Output);
    }
}
