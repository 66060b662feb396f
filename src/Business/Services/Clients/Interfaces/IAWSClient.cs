namespace Syteto.AgentController.Business.Services.Clients.Interfaces;

public interface IAWSClient
{
    Task<string?> GetInstanceIdentityDocument();
}
