/*
 * Starts separate services to check that Swagger lists the v2 verify route, and that an unknown
 * deployment mode stops startup with exit code 78 and an explanatory message.
 */
using System.Net;

namespace Security.Tests;

public class StartupTests
{
    [Fact]
    public async Task Service_starts_and_serves_swagger()
    {
        using var service = new ServiceProcess();
        var response = await service.Client.GetAsync("/swagger/v1/swagger.json");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("/api/v2/verify", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Deployment_gate_refuses_an_unknown_mode()
    {
        // The service never listens here, so there is no wait for the port.
        using var service = new ServiceProcess(new Dictionary<string, string> { ["MIRIVO_DEPLOYMENT_MODE"] = "cloud" }, waitForStart: false);
        Assert.Equal(78, service.WaitForExit());
        Assert.Contains("must be 'desktop' or 'server'", service.Output);
    }
}
