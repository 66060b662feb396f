/*
 * Unit tests of rules that need no running process: settings read from environment variables,
 * storage that survives new instances, edge controller URLs, the certificate renewal window and
 * the token cache's timing. Small test doubles replace the Kubernetes client and the token request
 * service.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syteto.AgentController.Business.Services;
using Syteto.AgentController.Business.Services.Clients.Interfaces;
using Syteto.AgentController.Business.Services.PKI;
using Syteto.AgentController.Business.Services.Storage;
using Syteto.AgentController.Business.Services.TokenService;
using Syteto.AgentController.Business.Services.TokenService.Interfaces;
using Syteto.Common.DTO.API;

namespace Syteto.AgentController.Tests;

public class RuleTests
{
    private static void Initialize(params string?[] values)
    {
        // Zip pairs names with values in order; a null value removes the variable, and names past
        // the last value given keep their setting.
        foreach (var (name, value) in new[] { "SYTETO_METRICS_ENABLED", "SYTETO_LOG_LEVEL", "TLS_PEM_PATH", "TLS_KEY_PATH" }.Zip(values))
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        // Initialized again after every change so the asserts below see the new values.
        ConfigService.Initialize();
    }

    [Fact]
    public void SettingsParseFlagsLogLevelAndTlsPaths()
    {
        // TRUE counts as true regardless of case; a missing key path turns customer TLS off.
        Initialize("TRUE", "debug", "/nonexistent/cert.pem", null);
        Assert.True(ConfigService.MetricsEnabled());
        Assert.Equal(LogEventLevel.Debug, ConfigService.SytetoLogLevel);
        Assert.False(ConfigService.CustomerManagedTlsEnabled);

        // yes is not true and an unknown level falls back to Information; both paths given turn
        // TLS on even though the files don't exist, leaving the certificate null.
        Initialize("yes", "chatty", "/nonexistent/cert.pem", "/nonexistent/key.pem");
        Assert.False(ConfigService.MetricsEnabled());
        Assert.Equal(LogEventLevel.Information, ConfigService.SytetoLogLevel);
        Assert.True(ConfigService.CustomerManagedTlsEnabled);
        Assert.Null(ConfigService.CustomerManagedTlsCertificate);
        // Clears all four variables so later tests start without them.
        Initialize(null, null, null, null);
    }

    /// <summary>
    /// Keeps secrets in a dictionary, one entry per name.
    /// </summary>
    private sealed class SecretStore : IKubernetesClient
    {
        public Dictionary<string, string> Secrets { get; } = [];

        public string? ReadSecret(string name) => Secrets.GetValueOrDefault(name);

        public void WriteSecret(string name, string value) => Secrets[name] = value;
    }

    [Fact]
    public void StorageKeepsValuesAcrossInstancesInAFileOrOneSecret()
    {
        // Removes the file this test expects LocalFilePersistance to use, so an earlier run can't
        // supply the value.
        File.Delete(AppContext.BaseDirectory + "storage.json");
        var client = new SecretStore();
        // Each read uses a fresh instance, so the value can only come from what the earlier
        // instance persisted.
        foreach (var create in new Func<FileStorage>[] { () => new FileStorage(new LocalFilePersistance()), () => new KubernetesStorage(new KubernetesPersistance(client)) })
        {
            create().SetSensitiveValue("agent_controller_id", "ac-1");
            Assert.Equal("ac-1", create().GetSensitiveValue("agent_controller_id"));
            Assert.Equal(string.Empty, create().GetSensitiveValue("client_secret"));
        }

        // All values share one secret rather than one secret per key.
        Assert.Single(client.Secrets);
    }

    [Fact]
    public void EdgeControllerUrlLeavesOutAnEmptyTenant()
    {
        var urls = new SytetoUrlService(new ConfigurationBuilder().AddInMemoryCollection([new("SYTETO_STACK_DOMAIN", "example.test")]).Build());
        Assert.Equal("https://t1.ec.example.test/api", urls.GetEdgeCtrl("t1", "/api"));
        // An empty tenant drops the tenant label and its dot.
        Assert.Equal("https://ec.example.test", urls.GetEdgeCtrl(string.Empty, string.Empty));
    }

    [Fact]
    public void CertificateNeedsRenewalWhenMissingOrWithinSevenDaysOfExpiry()
    {
        // Makes a certificate that expires the given number of days from now.
        X509Certificate2 Expiring(int days) => new CertificateRequest("CN=x", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(days));
        // A missing certificate and six days left both fall inside the renewal window; eight days
        // left fall outside.
        Assert.True(CertificateService.NeedsRenewal(null));
        Assert.True(CertificateService.NeedsRenewal(Expiring(6)));
        Assert.False(CertificateService.NeedsRenewal(Expiring(8)));
    }

    /// <summary>
    /// Counts calls and numbers each token, so the second token's name shows how many requests were
    /// made.
    /// </summary>
    private sealed class CountingTokenRequests(int expiresIn, HttpStatusCode status) : ITokenRequestService
    {
        public int Calls { get; private set; }

        public Task<ApiResponseDTO<TokenDTO>> RequestToken()
        {
            Calls++;
            return Task.FromResult(new ApiResponseDTO<TokenDTO> { StatusCode = status, Result = new() { AccessToken = $"token-{Calls}", ExpiresIn = expiresIn } });
        }
    }

    /// <summary>
    /// With 3600 s the second call comes from the cache; with 60 s renewal is already due; a 401 is
    /// never cached; the last two ask twice.
    /// </summary>
    [Theory]
    [InlineData(3600, HttpStatusCode.OK, 1)]
    [InlineData(60, HttpStatusCode.OK, 2)]
    [InlineData(3600, HttpStatusCode.Unauthorized, 2)]
    public async Task TokenCacheReusesUntilAMinuteBeforeExpiryAndKeepsNoFailure(int expiresIn, HttpStatusCode status, int calls)
    {
        var requests = new CountingTokenRequests(expiresIn, status);
        // A real service provider supplies the scope factory, and each scope resolves the same
        // counting instance.
        var tokens = new TokenService(new ServiceCollection().AddSingleton<ITokenRequestService>(requests).BuildServiceProvider().GetRequiredService<IServiceScopeFactory>());
        await tokens.GetToken();
        // The second token is token-1 if cached and token-2 if requested again.
        Assert.Equal($"token-{calls}", (await tokens.GetToken()).Result!.AccessToken);
        Assert.Equal(calls, requests.Calls);
    }
}
