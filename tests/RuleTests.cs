using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Syteto.AgentController.Business.Services;
using Syteto.AgentController.Business.Services.Storage;
using Syteto.AgentController.Business.Services.TokenService;
using Syteto.AgentController.Business.Services.TokenService.Interfaces;
using Syteto.Common.DTO.API;

namespace Syteto.AgentController.Tests;

public class RuleTests
{
    private static void Initialize(params (string Name, string? Value)[] settings)
    {
        foreach (var name in new[] { "SYTETO_HTTP_PORT_DISABLED", "SYTETO_METRICS_ENABLED", "SYTETO_LOG_LEVEL", "TLS_PEM_PATH", "TLS_KEY_PATH" })
        {
            Environment.SetEnvironmentVariable(name, settings.FirstOrDefault(s => s.Name == name).Value);
        }

        ConfigService.Initialize();
    }

    [Fact]
    public void SettingsSwitchOnOnlyWithTrueAndFallBackToInformation()
    {
        Initialize(("SYTETO_HTTP_PORT_DISABLED", "true"), ("SYTETO_METRICS_ENABLED", "yes"), ("SYTETO_LOG_LEVEL", "Debug"));
        Assert.True(ConfigService.HttpPortDisabled());
        Assert.False(ConfigService.MetricsEnabled());
        Assert.Equal(LogEventLevel.Debug, ConfigService.SytetoLogLevel);

        Initialize(("SYTETO_LOG_LEVEL", "chatty"));
        Assert.False(ConfigService.HttpPortDisabled());
        Assert.Equal(LogEventLevel.Information, ConfigService.SytetoLogLevel);
    }

    [Fact]
    public void CustomerTlsNeedsBothPathsAndKeepsRunningWhenTheyDoNotLoad()
    {
        Initialize(("TLS_PEM_PATH", "/nonexistent/cert.pem"));
        Assert.False(ConfigService.CustomerManagedTlsEnabled);

        Initialize(("TLS_PEM_PATH", "/nonexistent/cert.pem"), ("TLS_KEY_PATH", "/nonexistent/key.pem"));
        Assert.True(ConfigService.CustomerManagedTlsEnabled);
        Assert.Null(ConfigService.CustomerManagedTlsCertificate);
        Initialize();
    }

    [Fact]
    public void FileStorageKeepsValuesAcrossInstances()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "storage.json");
        File.Delete(path);
        new FileStorage(new LocalFilePersistance()).SetSensitiveValue("agent_controller_id", "ac-1");
        Assert.Equal("ac-1", new FileStorage(new LocalFilePersistance()).GetSensitiveValue("agent_controller_id"));
        Assert.Equal(string.Empty, new FileStorage(new LocalFilePersistance()).GetSensitiveValue("client_secret"));
        File.Delete(path);
    }

    [Fact]
    public void EdgeControllerUrlLeavesOutAnEmptyTenant()
    {
        var urls = new SytetoUrlService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["SYTETO_STACK_DOMAIN"] = "example.test" }).Build());
        Assert.Equal("https://t1.ec.example.test/api/v1/x", urls.GetEdgeCtrl("t1", "/api/v1/x"));
        Assert.Equal("https://ec.example.test", urls.GetEdgeCtrl(string.Empty, string.Empty));
    }

    private sealed class CountingTokenRequests(int expiresIn, HttpStatusCode status) : ITokenRequestService
    {
        public int Calls { get; private set; }

        public Task<ApiResponseDTO<TokenDTO>> RequestToken()
        {
            Calls++;
            return Task.FromResult(new ApiResponseDTO<TokenDTO>
            {
                StatusCode = status,
                Result = status == HttpStatusCode.OK ? new TokenDTO { AccessToken = $"token-{Calls}", ExpiresIn = expiresIn } : null
            });
        }
    }

    [Theory]
    [InlineData(3600, HttpStatusCode.OK, 1)]
    [InlineData(60, HttpStatusCode.OK, 2)]
    [InlineData(3600, HttpStatusCode.Unauthorized, 2)]
    public async Task TokenCacheReusesUntilAMinuteBeforeExpiryAndKeepsNoFailure(int expiresIn, HttpStatusCode status, int requests)
    {
        var tokenRequests = new CountingTokenRequests(expiresIn, status);
        var scopeFactory = new ServiceCollection().AddSingleton<ITokenRequestService>(tokenRequests).BuildServiceProvider().GetRequiredService<IServiceScopeFactory>();
        var tokens = new TokenService(scopeFactory);
        await tokens.GetToken();
        var second = await tokens.GetToken();
        Assert.Equal(requests, tokenRequests.Calls);
        Assert.Equal(status, second.StatusCode);
    }
}
