namespace Syteto.AgentController.Business.Services;

public class EnvironmentService : IEnvironmentService
{
    public string GetHostName() => Dns.GetHostName();
}
