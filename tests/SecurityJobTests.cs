/*
 * Starts the agent controller and a cloud counterpart with different settings and checks what they
 * serve over the network. The checks cover a customer TLS certificate on HTTPS with HTTP
 * redirected, HTTPS alone once HTTP is disabled, a managed TLS certificate that is issued and then
 * renewed, and Kerberos attestation ending in a signed document. xUnit builds a new instance for
 * each test, so the constructor resets Storage and writes the CN=customer.test certificate before
 * every test.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Syteto.AgentController.Tests;

public class SecurityJobTests
{
    public SecurityJobTests()
    {
        File.Delete(Storage);
        WriteCertificate("CN=customer.test");
    }

    private static async Task<string?> ServedSubject(int port)
    {
        string? subject = null;
        // The callback stores the presented certificate's subject and accepts the handshake
        // whenever that subject is non-null, so an untrusted test certificate still connects.
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => (subject = c!.Subject) != null });
        // ContinueWith absorbs any request failure, so a closed port returns null instead of
        // throwing.
        await client.GetAsync($"https://localhost:{port}/metrics").ContinueWith(_ => { });
        return subject;
    }

    // curl, with the ticket of the realm that .ci/run makes, is the Kerberos caller.
    private static string Negotiate()
    {
        // With --negotiate, "-u :" passes an empty user name and password, so curl uses the
        // Kerberos ticket it already holds.
        using var curl = Process.Start(new ProcessStartInfo("curl", "-s --negotiate -u : http://localhost:5000/api/v1/attested-document/kerberos") { RedirectStandardOutput = true })!;
        return curl.StandardOutput.ReadToEnd();
    }

    [Fact]
    public async Task CustomerTlsServesHttpsAndRedirectsHttpOrKeepsHttpWhenFilesDoNotLoad()
    {
        using (await Agent([.. Tls, "SYTETO_METRICS_ENABLED=true"]))
        {
            Assert.Equal("CN=customer.test", await ServedSubject(5443));
            Assert.Equal("CN=customer.test", await ServedSubject(9443));
            // The token request's redirect target must be the HTTPS port, which shows that HTTP
            // now redirects.
            Assert.Equal("https://localhost:5443/api/token", (await PostToken()).Headers.Location!.ToString());
        }

        using var agent = await Agent("TLS_PEM_PATH=/nonexistent.pem", "TLS_KEY_PATH=/nonexistent.key");
        Assert.Contains("Customer-managed TLS certificate is missing even though customer-managed TLS is enabled.", agent.Output);
        Assert.False(await Registered());
    }

    [Fact]
    public async Task DisabledHttpLeavesOnlyHttps()
    {
        using var agent = await Agent([.. Tls, "SYTETO_METRICS_ENABLED=true", "SYTETO_HTTP_PORT_DISABLED=true"]);
        // Both HTTP listeners must refuse connections, while the HTTPS check below still succeeds.
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetAsync($"{Local}/health"));
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetAsync("http://localhost:9090/metrics"));
        Assert.Equal("CN=customer.test", await ServedSubject(5443));
    }

    [Fact]
    public async Task ManagedTlsIsServedWithoutRestartAndRenewedNearExpiry()
    {
        using var cloud = await Cloud(3);
        using var agent = await CloudAgent("SYTETO_DEVICE_CODE=code-5", "SYTETO_MANAGED_TLS_HOSTNAME=localhost");
        // The loop polls until port 5443 presents CN=localhost, so the new certificate is picked
        // up while the agent keeps running.
        await Until(async () => await ServedSubject(5443) == "CN=localhost", () => agent.Output);
        Assert.True(File.Exists(Path.GetDirectoryName(Storage) + "/managed-tls.pem"));
        await agent.Seen("The managed TLS certificate needs renewal");
        // Split returns more than two parts only if the message appears at least twice, meaning an
        // initial signing and a renewal.
        await Until(() => Task.FromResult(cloud.Output.Split("Signed a managed-tls certificate for CN=localhost").Length > 2), () => cloud.Output);
    }

    [Fact]
    public async Task KerberosAttestationNeedsCredentialsAndTheCertificateThenSignsADocument()
    {
        using (await Agent("SYTETO_TENANT_ID=t1", "SYTETO_KERBEROS_ATTESTATION_ENABLED=true"))
        {
            await AssertAnswer(Http.GetAsync($"{Local}/api/v1/attested-document/kerberos"), 401, "{\"statusCode\":401,\"message\":\"Not Authorized.\"}");
            Assert.Equal("{\"success\":false,\"message\":\"Agent Controller is not ready to attest yet.\"}", Negotiate());
        }

        using var cloud = await Cloud();
        using var agent = await CloudAgent("SYTETO_DEVICE_CODE=code-6", "SYTETO_KERBEROS_ATTESTATION_ENABLED=true");
        await Until(() => Task.FromResult(Negotiate().Contains("signature")), () => agent.Output);
        var answer = JsonDocument.Parse(Negotiate()).RootElement;
        byte[] Field(string name) => Convert.FromBase64String(answer.GetProperty(name).GetString()!);
        using var certificate = X509CertificateLoader.LoadCertificate(Field("certificate"));
        // The signature is checked with the certificate's ECDSA key over SHA-256.
        Assert.True(certificate.GetECDsaPublicKey()!.VerifyData(Field("document"), Field("signature"), HashAlgorithmName.SHA256));
        Assert.Contains("\"principal\":\"alice@TEST.LOCAL\"", Encoding.UTF8.GetString(Field("document")));
    }
}
