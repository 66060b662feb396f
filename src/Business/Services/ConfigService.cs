using Microsoft.AspNetCore.Server.Kestrel.Https;
using Serilog.Events;
using Syteto.AgentController.Business.Services.KestrelConfiguration;

namespace Syteto.AgentController.Business.Services;

public static class ConfigService
{
    public record Ports(int Http, int Https);

    private static bool _httpPortDisabled;
    private static bool _metricsEnabled;

    public static LogEventLevel SytetoLogLevel { get; private set; }
    public static bool CustomerManagedTlsEnabled { get; private set; }
    public static X509Certificate2? CustomerManagedTlsCertificate { get; private set; }
    public static string? ManagedTlsHostname { get; private set; }
    public static bool KerberosAttestationEnabled { get; private set; }
    public static bool IsKestrelAlreadyConfigured { get; private set; }

    public static void Initialize()
    {
        static string? Read(string name) => Environment.GetEnvironmentVariable(name);
        static bool IsTrue(string name) => string.Equals(Read(name), "true", StringComparison.OrdinalIgnoreCase);

        _httpPortDisabled = IsTrue("SYTETO_HTTP_PORT_DISABLED");
        _metricsEnabled = IsTrue("SYTETO_METRICS_ENABLED");
        KerberosAttestationEnabled = IsTrue("SYTETO_KERBEROS_ATTESTATION_ENABLED");
        SytetoLogLevel = Enum.TryParse<LogEventLevel>(Read("SYTETO_LOG_LEVEL"), true, out var level) ? level : LogEventLevel.Information;
        ManagedTlsHostname = Read("SYTETO_MANAGED_TLS_HOSTNAME");
        var certPath = Read("TLS_PEM_PATH");
        var keyPath = Read("TLS_KEY_PATH");
        CustomerManagedTlsEnabled = !string.IsNullOrEmpty(certPath) && !string.IsNullOrEmpty(keyPath);
        try
        {
            CustomerManagedTlsCertificate = CustomerManagedTlsEnabled ? X509Certificate2.CreateFromPemFile(certPath!, keyPath) : null;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException)
        {
            CustomerManagedTlsCertificate = null;
        }
    }

    public static bool HttpPortDisabled() => _httpPortDisabled;

    public static bool MetricsEnabled() => _metricsEnabled;

    public static Ports GetPorts() => new(5000, 5443);

    public static Ports GetMetricPorts() => new(9090, 9443);

    public static void MarkKestrelConfigurationState() => IsKestrelAlreadyConfigured = true;

    public static void SetHttpsEndpoints(IConfigurationRoot root, string? certPath = null, string? keyPath = null)
    {
        var provider = (KestrelConfigurationProvider)root.Providers.First(p => p is KestrelConfigurationProvider);
        foreach (var (name, port) in MetricsEnabled()
            ? new[] { ("Https", GetPorts().Https), ("HttpsPrometheus", GetMetricPorts().Https) }
            : [("Https", GetPorts().Https)])
        {
            provider.Set($"Kestrel:Endpoints:{name}:Url", $"https://*:{port}");
            if (certPath != null && keyPath != null)
            {
                provider.Set($"Kestrel:Endpoints:{name}:Certificate:Path", certPath);
                provider.Set($"Kestrel:Endpoints:{name}:Certificate:KeyPath", keyPath);
            }
        }

        provider.Reload();
    }

    public static void ConfigureInitialKestrel(IConfigurationRoot root)
    {
        if (CustomerManagedTlsEnabled)
        {
            SetHttpsEndpoints(root);
        }
    }

    public static void ConfigureKestrelIfCustomerManagedTlsEnabled(KestrelServerOptionsWrapper wrapper, IConfigurationRoot? root)
    {
        if (CustomerManagedTlsCertificate is { } certificate && root != null)
        {
            wrapper.ConfigureHttpsDefaults(options => options.ServerCertificate = certificate);
            if (!root.GetSection("Kestrel:Endpoints:Https").Exists())
            {
                SetHttpsEndpoints(root);
            }
        }
    }

    public static void ConfigureHttps(HttpsConnectionAdapterOptions options, string? certPath, string? keyPath) =>
        options.ServerCertificate = X509Certificate2.CreateFromPemFile(certPath!, keyPath);
}
