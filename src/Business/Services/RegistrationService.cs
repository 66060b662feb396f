namespace Syteto.AgentController.Business.Services;

public class RegistrationService(
    IServiceScopeFactory scopeFactory,
    IValueStorage storage,
    IAgentControllerHelper agentControllerHelper,
    IInstanceRegistrationService instanceRegistrationService,
    ILogger<RegistrationService> logger) : IRegistrationService
{
    private static readonly Action<ILogger, string?, Exception?> LOGRegistrationFailed =
        LoggerMessage.Define<string?>(
            LogLevel.Error, EventIdGenerator.Generate(LogEvents.AgentController.RegistrationService.RegistrationFailed), "Registration of the Agent Controller failed; {Message}");

    public async Task<bool> Register()
    {
        if (!string.IsNullOrEmpty(storage.GetSensitiveValue("agent_controller_id")))
        {
            return true;
        }

        var deviceCode = agentControllerHelper.GetDeviceCode();
        var request = string.IsNullOrEmpty(deviceCode)
            ? await instanceRegistrationService.GetRegistrationRequest()
            : new { deviceCode };
        if (request == null)
        {
            LOGRegistrationFailed(logger, "no device code is set, and no agent controller id with an instance attestation.", null);
            return false;
        }

        using var scope = scopeFactory.CreateScope();
        var response = await scope.ServiceProvider.GetRequiredService<IAgentControllerService>().Register(request);
        if (response.Result == null)
        {
            LOGRegistrationFailed(logger, response.ErrorResult?.Message ?? response.StatusCode.ToString(), null);
            return false;
        }

        storage.SetSensitiveValue("client_secret", response.Result.ClientSecret);
        storage.SetSensitiveValue("agent_controller_id", response.Result.AgentControllerId);
        return true;
    }
}
