namespace Syteto.AgentController.Business.Services.BackgroundServices.Interfaces;

public interface ITlsCertificateReportingService
{
    void EnqueueTlsCertificate(X509Certificate2 certificate);
}
