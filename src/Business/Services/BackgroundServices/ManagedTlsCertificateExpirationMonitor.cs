namespace Syteto.AgentController.Business.Services.BackgroundServices;

public class ManagedTlsCertificateExpirationMonitor(
    IStateService stateService,
    ILogger<ManagedTlsCertificateExpirationMonitor> logger) : BackgroundService
{
    private static readonly Action<ILogger, DateTime, Exception?> LOGNeedsRenewal =
        LoggerMessage.Define<DateTime>(
            LogLevel.Warning, EventIdGenerator.Generate(LogEvents.AgentController.ManagedTlsCertificateExpirationMonitor.NeedsRenewal), "The managed TLS certificate needs renewal; it expires {NotAfter:o}");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (string.IsNullOrEmpty(ConfigService.ManagedTlsHostname) || ConfigService.CustomerManagedTlsEnabled)
        {
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var certificate = stateService.ManagedTlsCertificate;
            if (certificate != null && CertificateService.NeedsRenewal(certificate))
            {
                LOGNeedsRenewal(logger, certificate.NotAfter, null);
            }
        }
    }
}
