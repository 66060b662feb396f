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
    private static void Initialize(string flag, string? logLevel, string? certPath, string? keyPath)
    {
        Environment.SetEnvironmentVariable("SYTETO_METRICS_ENABLED", flag);
        Environment.SetEnvironmentVariable("SYTETO_LOG_LEVEL", logLevel);
        Environment.SetEnvironmentVariable("TLS_PEM_PATH", certPath);
        Environment.SetEnvironmentVariable("TLS_KEY_PATH", keyPath);
        ConfigService.Initialize();
    }

    [Fact]
    public void SettingsParseFlagsLogLevelAndTlsPaths()
    {
        Initialize("TRUE", "debug", "/nonexistent/cert.pem", null);
        Assert.True(ConfigService.MetricsEnabled());
        Assert.Equal(LogEventLevel.Debug, ConfigService.SytetoLogLevel);
        Assert.False(ConfigService.CustomerManagedTlsEnabled);

        Initialize("yes", "chatty", "/nonexistent/cert.pem", "/nonexistent/key.pem");
        Assert.False(ConfigService.MetricsEnabled());
        Assert.Equal(LogEventLevel.Information, ConfigService.SytetoLogLevel);
        Assert.True(ConfigService.CustomerManagedTlsEnabled);
        Assert.Null(ConfigService.CustomerManagedTlsCertificate);
        Initialize(null!, null, null, null);
    }

    [Fact]
    public void FileStorageKeepsValuesAcrossInstances()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "storage.json"));
        new FileStorage(new LocalFilePersistance()).SetSensitiveValue("agent_controller_id", "ac-1");
        var storage = new FileStorage(new LocalFilePersistance());
        Assert.Equal("ac-1", storage.GetSensitiveValue("agent_controller_id"));
        Assert.Equal(string.Empty, storage.GetSensitiveValue("client_secret"));
    }

    [Fact]
    public void EdgeControllerUrlLeavesOutAnEmptyTenant()
    {
        var urls = new SytetoUrlService(new ConfigurationBuilder().AddInMemoryCollection([new("SYTETO_STACK_DOMAIN", "example.test")]).Build());
        Assert.Equal("https://t1.ec.example.test/api", urls.GetEdgeCtrl("t1", "/api"));
        Assert.Equal("https://ec.example.test", urls.GetEdgeCtrl(string.Empty, string.Empty));
    }

    private sealed class CountingTokenRequests(int expiresIn, HttpStatusCode status) : ITokenRequestService
    {
        public int Calls { get; private set; }

        public Task<ApiResponseDTO<TokenDTO>> RequestToken()
        {
            Calls++;
            return Task.FromResult(new ApiResponseDTO<TokenDTO> { StatusCode = status, Result = new() { AccessToken = $"token-{Calls}", ExpiresIn = expiresIn } });
        }
    }

    [Theory]
    [InlineData(3600, HttpStatusCode.OK, 1)]
    [InlineData(60, HttpStatusCode.OK, 2)]
    [InlineData(3600, HttpStatusCode.Unauthorized, 2)]
    public async Task TokenCacheReusesUntilAMinuteBeforeExpiryAndKeepsNoFailure(int expiresIn, HttpStatusCode status, int calls)
    {
        var requests = new CountingTokenRequests(expiresIn, status);
        var tokens = new TokenService(new ServiceCollection().AddSingleton<ITokenRequestService>(requests).BuildServiceProvider().GetRequiredService<IServiceScopeFactory>());
        await tokens.GetToken();
        Assert.Equal($"token-{calls}", (await tokens.GetToken()).Result!.AccessToken);
        Assert.Equal(calls, requests.Calls);
    }
}
