namespace Syteto.AgentController.Business.Services.Clients.Interfaces;

public interface IKerberosClient
{
    object? GetAttestationInfo(X509Certificate2 certificate);
}
