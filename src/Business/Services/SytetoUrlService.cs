namespace Syteto.AgentController.Business.Services;

public class SytetoUrlService(IConfiguration configuration)
{
    public string GetEdgeCtrl(string tenantId, string path) =>
        $"https://{(string.IsNullOrEmpty(tenantId) ? string.Empty : tenantId + ".")}ec.{configuration["SYTETO_STACK_DOMAIN"]}{path}";
}
