/*
 * Runs the agent controller against the local cloud on port 7443 and checks the flows end to end:
 * device-code registration kept across restarts, token fetching and reuse, health and certificate
 * reports, and registration by instance attestation. The local cloud's console output shows what
 * the agent sent.
 */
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
            // Polls health until it reports registered, printing the cloud's output if that never
            // happens.
            await Until(Registered, () => cloud.Output);
        }

        using (await CloudAgent("SYTETO_DEVICE_CODE=code-1"))
        {
            Assert.True(await Registered());
        }

        // The restart with the same code registered from storage without asking, so the cloud
        // printed exactly one registration.
        Assert.Single(cloud.Output.Split("Registered ac-").Skip(1));
        // Removing storage forces a fresh registration, which the cloud refuses because the code
        // was already used.
        File.Delete(Storage);
        using var agent = await CloudAgent("SYTETO_DEVICE_CODE=code-1");
        await agent.Seen("The device code was already used.");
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
            // Thirty-two word characters: 16 random bytes written as hex.
            Assert.Matches("^{\"accessToken\":\"\\w{32}\",\"tokenType\":\"Bearer\",\"expiresIn\":3600}$", token);
            // The same body comes back, so the cached token was reused, while the metric still
            // counts both proxy requests.
            await AssertAnswer(PostToken(), 200, token);
            Assert.Matches("selrara_proxy_token_requests_total{AgentControllerId=\"ac-\\w+\",Result=\"success\"} 2", await Http.GetStringAsync($"{Local}/metrics"));
        }

        // Credentials the cloud never issued, so it answers 401 and the agent passes that status
        // and body on.
        File.WriteAllText(Storage, "{\"agent_controller_id\":\"ac-unknown\",\"client_secret\":\"wrong\"}");
        using (await CloudAgent("SYTETO_DEVICE_CODE=code-2", "SYTETO_METRICS_ENABLED=true"))
        {
            await AssertAnswer(PostToken(), 401, "{\"success\":false,\"message\":\"Unknown agent controller or wrong client secret.\"}");
            Assert.Contains("{AgentControllerId=\"ac-unknown\",Result=\"failure\"} 1", await Http.GetStringAsync($"{Local}/metrics"));
        }
    }

    [Fact]
    public async Task RegisteredAgentReportsHealthAndItsCustomerCertificate()
    {
        var thumbprint = WriteCertificate("CN=agent.test");
        using var cloud = await Cloud();
        // Tls points the agent at the certificate and key just written.
        using var agent = await CloudAgent([.. Tls, "SYTETO_DEVICE_CODE=code-3"]);
        // The health report from tenant t1 carries the registered id.
        await cloud.Seen("(tenant t1): { \"agentControllerId\": \"ac-");
        await cloud.Seen($"subject CN=agent.test, thumbprint {thumbprint}");
        Assert.Equal("Ready", (await Health()).GetProperty("edgeController").GetString());
    }

    [Fact]
    public async Task InstanceRegistersByAttestationAfreshAfterEachStart()
    {
        using var cloud = await Cloud();
        foreach (var registrations in new[] { 1, 2 })
        {
            using var agent = await CloudAgent("SELRARA_ID=ac-instance", "SYTETO_METADATA_ENDPOINT=https://localhost:7443");
            // Each start registers again by AWS attestation, so the split must give more parts
            // than the start number: at least one occurrence after the first start, two after the
            // second.
            await Until(() => Task.FromResult(cloud.Output.Split("Registered ac-instance by aws").Length > registrations), () => cloud.Output);
        }

        // Without an id, neither attestation nor a device code can be used, so registration is
        // refused and no storage file is written.
        using var unidentified = await CloudAgent("SYTETO_METADATA_ENDPOINT=https://localhost:7443");
        await unidentified.Seen("no device code is set, and no agent controller id with an instance attestation.");
        Assert.False(File.Exists(Storage));
    }
}
