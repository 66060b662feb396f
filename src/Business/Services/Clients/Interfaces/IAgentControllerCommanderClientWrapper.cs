using Syteto.API.EdgeController.V1;

namespace Syteto.AgentController.Business.Services.Clients.Interfaces;

public interface IAgentControllerCommanderClientWrapper
{
    Task ReportHealth(ReportHealthRequest request);
    Task ReportTlsCertificate(ReportTlsCertificateRequest request);
    Task<string> SignCertificate(string csr, string purpose);
}
