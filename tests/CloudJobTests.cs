using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Syteto.AgentController.Tests;

public class CloudJobTests
{
    private static readonly string _storage = Path.Combine(ProgramProcess.Root, "src/bin/Debug/net10.0/storage.json");

    private static async Task WaitRegistered()
    {
        for (var i = 0; i < 100 && !(await ProgramProcess.Health()).GetProperty("registered").GetBoolean(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True((await ProgramProcess.Health()).GetProperty("registered").GetBoolean());
    }

    [Fact]
    public async Task DeviceCodeRegistrationSurvivesARestartAndAUsedCodeIsRefused()
    {
        File.Delete(_storage);
        using var cloud = await ProgramProcess.StartCloud();
        var environment = ProgramProcess.CloudEnvironment(("SYTETO_DEVICE_CODE", "code-1"));
        using (await ProgramProcess.StartAgent(environment))
        {
            await WaitRegistered();
        }

        Assert.Contains("\"agent_controller_id\":\"ac-", File.ReadAllText(_storage));
        using (await ProgramProcess.StartAgent(environment))
        {
            Assert.True((await ProgramProcess.Health()).GetProperty("registered").GetBoolean());
        }

        Assert.Single(cloud.Output.Split("Registered ac-").Skip(1));
        File.Delete(_storage);
        using (var agent = await ProgramProcess.StartAgent(environment))
        {
            await agent.WaitFor("The device code was already used.");
            Assert.False((await ProgramProcess.Health()).GetProperty("registered").GetBoolean());
        }
    }

    [Fact]
    public async Task TokenComesFromTheCloudIsReusedAndARefusalIsPassedOn()
    {
        File.Delete(_storage);
        using var cloud = await ProgramProcess.StartCloud();
        using (await ProgramProcess.StartAgent(ProgramProcess.CloudEnvironment(("SYTETO_DEVICE_CODE", "code-2"), ("SYTETO_METRICS_ENABLED", "true"))))
        {
            await WaitRegistered();
            var first = await (await ProgramProcess.PostToken(true)).Content.ReadFromJsonAsync<JsonElement>();
            var second = await (await ProgramProcess.PostToken(true)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(32, first.GetProperty("accessToken").GetString()!.Length);
            Assert.Equal(first.GetProperty("accessToken").GetString(), second.GetProperty("accessToken").GetString());
            Assert.Equal(3600, second.GetProperty("expiresIn").GetInt32());
            Assert.Matches("selrara_proxy_token_requests_total\\{AgentControllerId=\"ac-\\w+\",Result=\"success\"\\} 2", await ProgramProcess.Http.GetStringAsync("http://localhost:5000/metrics"));
        }

        File.WriteAllText(_storage, "{\"agent_controller_id\":\"ac-unknown\",\"client_secret\":\"wrong\"}");
        using (await ProgramProcess.StartAgent(ProgramProcess.CloudEnvironment(("SYTETO_DEVICE_CODE", "code-2"), ("SYTETO_METRICS_ENABLED", "true"))))
        {
            var response = await ProgramProcess.PostToken(true);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("{\"success\":false,\"message\":\"Unknown agent controller or wrong client secret.\"}", await response.Content.ReadAsStringAsync());
            Assert.Contains("selrara_proxy_token_requests_total{AgentControllerId=\"ac-unknown\",Result=\"failure\"} 1", await ProgramProcess.Http.GetStringAsync("http://localhost:5000/metrics"));
        }

        File.Delete(_storage);
    }

    [Fact]
    public async Task RegisteredAgentReportsHealthWithTokenAndTenant()
    {
        File.Delete(_storage);
        using var cloud = await ProgramProcess.StartCloud();
        using var agent = await ProgramProcess.StartAgent(ProgramProcess.CloudEnvironment(("SYTETO_DEVICE_CODE", "code-3")));
        await cloud.WaitFor("(tenant t1): { \"agentControllerId\": \"ac-");
        Assert.Contains("\"status\": \"Healthy\"", cloud.Output);
        Assert.Equal("Ready", (await ProgramProcess.Health()).GetProperty("edgeController").GetString());
        File.Delete(_storage);
    }

    [Fact]
    public async Task CustomerCertificateIsReportedOnceRegistered()
    {
        File.Delete(_storage);
        var request = new CertificateRequest("CN=agent.test", ECDsa.Create(), HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
        var certPath = Path.GetTempFileName();
        var keyPath = Path.GetTempFileName();
        File.WriteAllText(certPath, certificate.ExportCertificatePem());
        File.WriteAllText(keyPath, certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem());
        using var cloud = await ProgramProcess.StartCloud();
        using var agent = await ProgramProcess.StartAgent(ProgramProcess.CloudEnvironment(
            ("SYTETO_DEVICE_CODE", "code-4"), ("TLS_PEM_PATH", certPath), ("TLS_KEY_PATH", keyPath)));
        await cloud.WaitFor($"subject CN=agent.test, thumbprint {certificate.Thumbprint}");
        File.Delete(_storage);
    }
}
