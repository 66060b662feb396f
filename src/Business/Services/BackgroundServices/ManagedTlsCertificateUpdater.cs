namespace Syteto.AgentController.Business.Services.BackgroundServices;

public class ManagedTlsCertificateUpdater(
    IStateService stateService,
    ICertificateService certificateService,
    IConfigurationRoot kestrelConfigurationRoot,
    ILogger<ManagedTlsCertificateUpdater> logger) : BackgroundService
{
    private static readonly Action<ILogger, Exception?> LOGFailed =
        LoggerMessage.Define(
            LogLevel.Error, EventIdGenerator.Generate(LogEvents.AgentController.ManagedTlsCertificateUpdater.Failed), "Failed to update the managed TLS certificate");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var hostname = ConfigService.ManagedTlsHostname;
        if (string.IsNullOrEmpty(hostname) || ConfigService.CustomerManagedTlsEnabled)
        {
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        do
        {
            try
            {
                if (stateService.IsRegistered && CertificateService.NeedsRenewal(stateService.ManagedTlsCertificate))
                {
                    var certificate = await certificateService.RequestCertificate(hostname, "managed-tls");
                    var certPath = Path.Combine(PathHelper.AgentControllerPath, "managed-tls.pem");
                    var keyPath = Path.Combine(PathHelper.AgentControllerPath, "managed-tls.key");
                    File.WriteAllText(certPath, certificate.ExportCertificatePem());
                    File.WriteAllText(keyPath, certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem());
                    ConfigService.SetHttpsEndpoints(kestrelConfigurationRoot, certPath, keyPath);
                    stateService.ManagedTlsCertificate = certificate;
                }
            }
            catch (Exception ex)
            {
                LOGFailed(logger, ex);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
