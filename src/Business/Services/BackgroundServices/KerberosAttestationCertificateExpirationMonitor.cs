namespace Syteto.AgentController.Business.Services.BackgroundServices;

public class KerberosAttestationCertificateExpirationMonitor(
    IStateService stateService,
    ICertificateService certificateService,
    IValueStorage storage,
    ILogger<KerberosAttestationCertificateExpirationMonitor> logger) : BackgroundService
{
    private static readonly Action<ILogger, Exception?> LOGFailed =
        LoggerMessage.Define(
            LogLevel.Error, EventIdGenerator.Generate(LogEvents.AgentController.KerberosAttestationCertificateExpirationMonitor.Failed), "Failed to obtain the Kerberos attestation certificate");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!ConfigService.KerberosAttestationEnabled)
        {
            return;
        }

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        do
        {
            try
            {
                if (stateService.IsRegistered && CertificateService.NeedsRenewal(stateService.KerberosAttestationCertificate))
                {
                    stateService.KerberosAttestationCertificate = await certificateService.RequestCertificate(
                        storage.GetSensitiveValue("agent_controller_id"), "kerberos-attestation");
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
