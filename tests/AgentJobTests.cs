using System.Net;

namespace Syteto.AgentController.Tests;

public class AgentJobTests
{
    private static readonly HttpClient _http = ProgramProcess.Http;

    [Fact]
    public async Task StartsLogsSettingsAndRetriesRegistrationWithoutCloud()
    {
        using var agent = await ProgramProcess.StartAgent(new() { ["SYTETO_TENANT_ID"] = "t1", ["SYTETO_DEVICE_CODE"] = "code", ["SYTETO_STACK_DOMAIN"] = "localhost:1" });
        Assert.Contains("SYTETO_TENANT_ID: \"t1\"", agent.Output);
        Assert.Contains("SYTETO_DEVICE_CODE: Present", agent.Output);
        await agent.WaitFor("Registration of the Agent Controller failed");
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("http://localhost:5000/health")).StatusCode);
    }

    [Fact]
    public async Task HealthAnswersWithAndWithoutTenant()
    {
        foreach (var tenant in new[] { "t1", "" })
        {
            using var agent = await ProgramProcess.StartAgent(new() { ["SYTETO_TENANT_ID"] = tenant });
            var root = await ProgramProcess.Health();
            Assert.Equal("Healthy", root.GetProperty("status").GetString());
            Assert.False(root.GetProperty("registered").GetBoolean());
            Assert.All(new[] { "version", "hostName", "edgeController" }, key => Assert.NotEmpty(root.GetProperty(key).GetString()!));
        }
    }

    [Fact]
    public async Task MetricsServeVersionTokenRequestsAndCpuOnBothPorts()
    {
        using var agent = await ProgramProcess.StartAgent(new() { ["SYTETO_TENANT_ID"] = "t1", ["SYTETO_METRICS_ENABLED"] = "true" });
        await ProgramProcess.PostToken(true);
        foreach (var port in new[] { 5000, 9090 })
        {
            var metrics = await _http.GetStringAsync($"http://localhost:{port}/metrics");
            Assert.Contains("version{Version=", metrics);
            Assert.Contains("selrara_proxy_token_requests_total{AgentControllerId=\"\",Result=\"failure\"} 1", metrics);
            Assert.Contains("node_cpu_seconds_total{mode=\"idle\"}", metrics);
        }
    }

    [Fact]
    public async Task TenantGateAnswers503WithoutTenantAnd404ForUnknownPath()
    {
        using (var agent = await ProgramProcess.StartAgent(new()))
        {
            var response = await ProgramProcess.PostToken(true);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal("{\"statusCode\":503,\"message\":\"Not Available.\"}", await response.Content.ReadAsStringAsync());
        }

        using (var agent = await ProgramProcess.StartAgent(new() { ["SYTETO_TENANT_ID"] = "t1" }))
        {
            var response = await _http.GetAsync("http://localhost:5000/no/such/path");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal("{\"statusCode\":404,\"message\":\"Content Not Found.\"}", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task TokenNeedsTheProxyHeaderAndARegistration()
    {
        using var agent = await ProgramProcess.StartAgent(new() { ["SYTETO_TENANT_ID"] = "t1" });
        Assert.Equal(HttpStatusCode.BadRequest, (await ProgramProcess.PostToken(false)).StatusCode);
        var response = await ProgramProcess.PostToken(true);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("{\"success\":false,\"message\":\"Agent Controller is not registered.\"}", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task KerberosAttestationWithoutCredentialsAnswers401()
    {
        using var agent = await ProgramProcess.StartAgent(new() { ["SYTETO_TENANT_ID"] = "t1" });
        var response = await _http.GetAsync("http://localhost:5000/api/v1/attested-document/kerberos");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("{\"statusCode\":401,\"message\":\"Not Authorized.\"}", await response.Content.ReadAsStringAsync());
    }
}
