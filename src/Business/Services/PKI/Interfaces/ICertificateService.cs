namespace Syteto.AgentController.Business.Services.PKI.Interfaces;

public interface ICertificateService
{
    Task<X509Certificate2> RequestCertificate(string subject, string purpose);
}
