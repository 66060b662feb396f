using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static Syteto.AgentController.Tests.ProgramProcess;

namespace Syteto.AgentController.Tests;

public class CloudJobTests
{
    public CloudJobTests() => File.Delete(Storage);

    [Fact]
    public async Task DeviceCodeRegistrationSurvivesARestartAndAUsedCodeIsRefused()
    {
        using var cloud = await Cloud();
        using (await CloudAgent("SYTETO_DEVICE_CODE=code-1"))
        {
            await Until(Registered, () => cloud.Output);
        }

        using (await CloudAgent("SYTETO_DEVICE_CODE=code-1"))
        {
            Assert.True(await Registered());
        }

        Assert.Single(cloud.Output.Split("Registered ac-").Skip(1));
        File.Delete(Storage);
        using var agent = await CloudAgent("SYTETO_DEVICE_CODE=code-1");
        await agent.WaitFor("The device code was already used.");
        Assert.False(await Registered());
    }

    [Fact]
    public async Task TokenComesFromTheCloudAndIsReusedAndARefusalIsPassedOn()
    {
        using var cloud = await Cloud();
        using (await CloudAgent("SYTETO_DEVICE_CODE=code-2", "SYTETO_METRICS_ENABLED=true"))
        {
            await Until(Registered, () => cloud.Output);
            var token = await (await PostToken()).Content.ReadAsStringAsync();
            Assert.Matches("^{\"accessToken\":\"\\w{32}\",\"tokenType\":\"Bearer\",\"expiresIn\":3600}$", token);
            await AssertAnswer(PostToken(), 200, token);
            Assert.Matches("selrara_proxy_token_requests_total{AgentControllerId=\"ac-\\w+\",Result=\"success\"} 2", await Http.GetStringAsync("http://localhost:5000/metrics"));
        }

        File.WriteAllText(Storage, "{\"agent_controller_id\":\"ac-unknown\",\"client_secret\":\"wrong\"}");
        using (await CloudAgent("SYTETO_DEVICE_CODE=code-2", "SYTETO_METRICS_ENABLED=true"))
        {
            await AssertAnswer(PostToken(), 401, "{\"success\":false,\"message\":\"Unknown agent controller or wrong client secret.\"}");
            Assert.Contains("{AgentControllerId=\"ac-unknown\",Result=\"failure\"} 1", await Http.GetStringAsync("http://localhost:5000/metrics"));
        }
    }

    [Fact]
    public async Task RegisteredAgentReportsHealth()
    {
        using var cloud = await Cloud();
        using var agent = await CloudAgent("SYTETO_DEVICE_CODE=code-3");
        await cloud.WaitFor("(tenant t1): { \"agentControllerId\": \"ac-");
        Assert.Equal("Ready", (await Health()).GetProperty("edgeController").GetString());
    }

    [Fact]
    public async Task CustomerCertificateIsReportedOnceRegistered()
    {
        using var certificate = new CertificateRequest("CN=agent.test", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(Storage + ".pem", certificate.ExportCertificatePem());
        File.WriteAllText(Storage + ".key", certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem());
        using var cloud = await Cloud();
        using var agent = await CloudAgent("SYTETO_DEVICE_CODE=code-4", $"TLS_PEM_PATH={Storage}.pem", $"TLS_KEY_PATH={Storage}.key");
        await cloud.WaitFor($"subject CN=agent.test, thumbprint {certificate.Thumbprint}");
    }
}
