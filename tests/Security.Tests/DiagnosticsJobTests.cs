/*
 * Runs end-to-end tests against the running service through the shared fixture's HttpClient. Each
 * test calls a diagnostics or certificates route, parses the reply as JSON and asserts on named
 * properties. The token serial, PINs, signer serial and signer thumbprint come from Hosts, and the
 * token is the SoftHSM one loaded through libsofthsm2. One test changes the token's user PIN and
 * then restores it through the SO PIN, so it shares token state with every test that logs in with
 * the original PIN.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Security.Tests;

/// <summary>
/// xUnit does not run tests of the same collection in parallel. This keeps the temporary PIN change
/// in Pin_change_and_unlock_with_the_so_pin from overlapping with the logins in
/// Token_objects_public_and_private.
/// </summary>
[Collection("service")]
public class DiagnosticsJobTests(ServiceFixture fixture)
{
    private readonly HttpClient _client = fixture.Client;
    /// <summary>
    /// Both values are static, so they are read once for the whole class rather than once per test.
    /// </summary>
    private static readonly string Token = Hosts.Get("MIRIVO_TOKEN_SERIAL");
    private static readonly string SignerThumbprint = Hosts.Signer().Thumbprint;

    private Task<JsonElement> Get(string route) => _client.GetFromJsonAsync<JsonElement>(route);

    /// <summary>
    /// The status code is not checked, and the body is parsed as JSON in every case. Failures are
    /// therefore asserted through fields such as success or an empty objects array, and any failing
    /// route must still answer with JSON.
    /// </summary>
    private async Task<JsonElement> Post(string route, object? body)
    {
        var response = await _client.PostAsJsonAsync(route, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Software_inventory_lists_installed_packages()
    {
        var list = await Get("/diagnostics/software?refresh=true");
        Assert.Contains(list.EnumerateArray(), s => s.GetProperty("name").GetString() == "softhsm2");
    }

    [Fact]
    public async Task Software_profiles_come_from_the_catalog()
    {
        var profiles = await Get("/diagnostics/software-profiles");
        Assert.Contains(profiles.EnumerateArray(), p => p.GetProperty("id").GetString() == "khac");
    }

    [Fact]
    public async Task Signing_certs_lists_store_certificates_with_keys()
    {
        var certs = await Get("/diagnostics/signing-certs");
        Assert.Contains(certs.EnumerateArray(), c => c.GetProperty("thumbprint").GetString() == SignerThumbprint && !c.GetProperty("expired").GetBoolean());
    }

    [Fact]
    public async Task Software_check_runs_the_certificate_layers_and_a_test_signature()
    {
        // Passing a thumbprint and testSign makes the check run the certificate layers and a trial
        // signature. The checks array is then keyed by id so single layers can be asserted.
        var result = await Post("/diagnostics/software-check", new { profileId = "khac", thumbprint = SignerThumbprint, testSign = true });
        Assert.True(result.GetProperty("testSign").GetProperty("success").GetBoolean());
        var checks = result.GetProperty("checks").EnumerateArray().ToDictionary(c => c.GetProperty("id").GetString()!, c => c.GetProperty("status").GetString());
        Assert.Equal("ok", checks["cert.chain"]);
        Assert.Equal("ok", checks["cert.revocation"]);
        // Without a thumbprint, the reply is expected to contain a cert.none check.
        var none = await Post("/diagnostics/software-check", new { profileId = "khac" });
        Assert.Contains(none.GetProperty("checks").EnumerateArray(), c => c.GetProperty("id").GetString() == "cert.none");
    }

    [Fact]
    public async Task Token_scan_finds_the_softhsm_token()
    {
        var scan = await Get("/diagnostics/tokens");
        Assert.Contains(scan.GetProperty("tokens").EnumerateArray(), t => t.GetProperty("serialNumber").GetString() == Token && t.GetProperty("dllName").GetString() == "libsofthsm2");
    }

    [Fact]
    public async Task Token_objects_public_and_private()
    {
        var pub = await Get($"/diagnostics/tokens/{Token}/objects/public?dllName=libsofthsm2");
        Assert.Contains(pub.GetProperty("objects").EnumerateArray(), o => o.GetProperty("className").GetString() == "CKO_CERTIFICATE");
        var priv = await Post($"/diagnostics/tokens/{Token}/objects/private", new { dllName = "libsofthsm2", pin = Hosts.Get("MIRIVO_TOKEN_PIN") });
        Assert.Contains(priv.GetProperty("objects").EnumerateArray(), o => o.GetProperty("className").GetString() == "CKO_PRIVATE_KEY");
        // A wrong PIN is expected to give an empty objects list, not an error body.
        var wrong = await Post($"/diagnostics/tokens/{Token}/objects/private", new { dllName = "libsofthsm2", pin = "000000" });
        Assert.Empty(wrong.GetProperty("objects").EnumerateArray());
    }

    [Fact]
    public async Task Pin_change_and_unlock_with_the_so_pin()
    {
        string pin = Hosts.Get("MIRIVO_TOKEN_PIN"), soPin = Hosts.Get("MIRIVO_TOKEN_SO_PIN");
        // The order matters. After the change to 654321, a second change with the old PIN must
        // fail. The SO-PIN unlock then sets the user PIN back to the original, and the final login
        // with that PIN proves the restore.
        var changed = await Post($"/diagnostics/tokens/{Token}/pin/change", new { dllName = "libsofthsm2", oldPin = pin, newPin = "654321" });
        Assert.True(changed.GetProperty("success").GetBoolean());
        var wrongOld = await Post($"/diagnostics/tokens/{Token}/pin/change", new { dllName = "libsofthsm2", oldPin = pin, newPin = "111111" });
        Assert.False(wrongOld.GetProperty("success").GetBoolean());
        var unlocked = await Post($"/diagnostics/tokens/{Token}/pin/unlock", new { dllName = "libsofthsm2", soPin, newUserPin = pin });
        Assert.True(unlocked.GetProperty("success").GetBoolean());
        var priv = await Post($"/diagnostics/tokens/{Token}/objects/private", new { dllName = "libsofthsm2", pin });
        Assert.NotEmpty(priv.GetProperty("objects").EnumerateArray());
    }

    [Fact]
    public async Task Token_store_bridge_answers_that_it_is_windows_only()
    {
        // The listing, install and delete calls are each expected to answer with status 0.
        Assert.Equal(0, (await Get("/diagnostics/token-store")).GetProperty("status").GetInt32());
        Assert.Equal(0, (await Post($"/diagnostics/token-store/{SignerThumbprint}/install", null)).GetProperty("status").GetInt32());
        var removed = await (await _client.DeleteAsync($"/diagnostics/token-store/{SignerThumbprint}")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, removed.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Certificates_lists_store_and_token_certificates_and_finds_one_by_serial()
    {
        var list = await Get("/certificates");
        Assert.Contains(list.EnumerateArray(), c => c.GetProperty("subject").GetString() == "MiriVo Test Signer");
        var one = await Get("/certificates/" + Hosts.Get("MIRIVO_SIGNER_SERIAL"));
        Assert.Equal("MiriVo Test Root CA", one.GetProperty("issuer").GetString());
        // An unknown serial gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/certificates/DEADBEEF")).StatusCode);
    }

    [Fact]
    public void Probe_worker_lists_the_pkcs11_driver()
    {
        // Starts the built service DLL as a separate process in probe mode and expects the marker
        // and the driver name on standard output.
        var psi = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "ZalvaRia.dll")} --mirivo-probe drivers") { RedirectStandardOutput = true };
        using var probe = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so a full redirected pipe cannot
        // block the child while the test waits for it.
        var output = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        Assert.Contains("MIRIVO_PROBE_JSON:", output);
        Assert.Contains("libsofthsm2", output);
    }
}
