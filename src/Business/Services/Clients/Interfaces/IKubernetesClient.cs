namespace Syteto.AgentController.Business.Services.Clients.Interfaces;

public interface IKubernetesClient
{
    string? ReadSecret(string name);
    void WriteSecret(string name, string value);
}
