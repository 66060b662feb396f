namespace Syteto.AgentController.Business.Helpers;

public static class LogEvents
{
    public static class AgentController
    {
        public enum ApiController { Error = 1000 }
        public enum TenantMiddleware { InvokeFailed = 1100, SSLException }
        public enum RegistrationService { RegistrationFailed = 1200 }
        public enum ApplicationStartupService { Failed = 1300 }
        public enum KerberosAttestationCertificateExpirationMonitor { Failed = 1400 }
        public enum TlsCertificateReportingService { Failed = 1500 }
        public enum ManagedTlsCertificateUpdater { Failed = 1600 }
        public enum ManagedTlsCertificateExpirationMonitor { NeedsRenewal = 1700 }
        public enum CloudHealthReportingService { Failed = 1800 }
        public enum LifecycleHostedService { Started = 1900 }
    }
}
