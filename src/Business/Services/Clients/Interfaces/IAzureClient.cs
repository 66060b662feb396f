namespace Syteto.AgentController.Business.Services.Clients.Interfaces;

public interface IAzureClient
{
    Task<string?> GetAttestedDocument();
}
