namespace Syteto.AgentController.Business.Helpers;

public class AgentControllerHelper(IConfiguration configuration) : IAgentControllerHelper
{
    public string GetTenantId() => configuration["SYTETO_TENANT_ID"] ?? string.Empty;

    public string GetDeviceCode() => configuration["SYTETO_DEVICE_CODE"] ?? string.Empty;

    public string GetAgentControllerId() => configuration["SELRARA_ID"] ?? string.Empty;
}
