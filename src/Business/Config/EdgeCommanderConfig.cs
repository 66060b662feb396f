namespace Syteto.AgentController.Business.Config;

public class EdgeCommanderConfig
{
    public string? TenantId { get; set; }
}
