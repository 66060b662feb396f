/*
 * Starts the built agent controller with no cloud to reach and checks what it prints and answers:
 * settings in the log, failed registration against a dead domain, metrics on two ports, the tenant
 * gate and token refusals. Each test deletes the storage file first, so no earlier registration is
 * loaded.
 */
namespace Syteto.AgentController.Tests;

public class AgentJobTests
{
    public AgentJobTests() => File.Delete(Storage);

    [Fact]
    public async Task StartsLogsSettingsAndRetriesRegistrationWithoutCloud()
    {
        // Nothing listens on localhost port 1, so registration must fail and say so.
        using var agent = await Agent("SYTETO_TENANT_ID=t1", "SYTETO_DEVICE_CODE=code", "SYTETO_STACK_DOMAIN=localhost:1");
        Assert.Contains("SYTETO_TENANT_ID: \"t1\"", agent.Output);
        await agent.Seen("Registration of the Agent Controller failed");
    }

    [Fact]
    public async Task MetricsShowVersionTokenRequestsAndCpuOnBothPorts()
    {
        using var agent = await Agent("SYTETO_TENANT_ID=t1", "SYTETO_METRICS_ENABLED=true");
        await PostToken();
        foreach (var port in new[] { 5000, 9090 })
        {
            var metrics = await Http.GetStringAsync($"http://localhost:{port}/metrics");
            Assert.Contains("version{Version=", metrics);
            // The token request just made fails because nothing is stored, so it is counted once
            // with an empty id.
            Assert.Contains("selrara_proxy_token_requests_total{AgentControllerId=\"\",Result=\"failure\"} 1", metrics);
            Assert.Contains("node_cpu_seconds_total{mode=\"idle\"}", metrics);
        }
    }

    [Fact]
    public async Task TenantGateAnswers503WithoutTenantButNotForHealthAnd404ForUnknownPath()
    {
        using (await Agent())
        {
            // A token request without the proxy header gets 400 with an empty body even with no
            // tenant set, while other paths get 503.
            await AssertAnswer(PostToken(false), 400, string.Empty);
            await AssertAnswer(Http.GetAsync($"{Local}/no"), 503, "{\"statusCode\":503,\"message\":\"Not Available.\"}");
            var health = await Health();
            Assert.Equal("Healthy", health.GetProperty("status").GetString());
            Assert.False(health.GetProperty("registered").GetBoolean());
            Assert.Equal("Idle", health.GetProperty("edgeController").GetString());
        }

        // With a tenant set, an unknown path reaches routing and gets 404 instead of 503.
        using var agent = await Agent("SYTETO_TENANT_ID=t1");
        await AssertAnswer(Http.GetAsync($"{Local}/no/such/path"), 404, "{\"statusCode\":404,\"message\":\"Content Not Found.\"}");
    }

    [Fact]
    public async Task TokenNeedsTheProxyHeaderAndARegistration()
    {
        using var agent = await Agent("SYTETO_TENANT_ID=t1");
        await AssertAnswer(PostToken(false), 400, string.Empty);
        // With the header but no stored id, StateService builds the 503 answer itself.
        await AssertAnswer(PostToken(), 503, "{\"success\":false,\"message\":\"Agent Controller is not registered.\"}");
    }
}
