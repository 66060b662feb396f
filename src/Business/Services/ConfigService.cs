using Microsoft.AspNetCore.Server.Kestrel.Https;
using Serilog.Events;
using Syteto.AgentController.Business.Services.KestrelConfiguration;

namespace Syteto.AgentController.Business.Services;

public static class ConfigService
{
    public record Ports(int Http, int Https);

    private static bool _httpPortDisabled;
    private static bool _metricsEnabled;

    public static LogEventLevel SytetoLogLevel { get; private set; } = LogEventLevel.Information;
    public static bool CustomerManagedTlsEnabled { get; private set; }
    public static X509Certificate2? CustomerManagedTlsCertificate { get; private set; }
    public static string? ManagedTlsHostname { get; private set; }
    public static bool KerberosAttestationEnabled { get; private set; }
    public static bool IsKestrelAlreadyConfigured { get; private set; }

    public static void Initialize()
    {
        _httpPortDisabled = IsTrue("SYTETO_HTTP_PORT_DISABLED");
        _metricsEnabled = IsTrue("SYTETO_METRICS_ENABLED");
        KerberosAttestationEnabled = IsTrue("SYTETO_KERBEROS_ATTESTATION_ENABLED");
        SytetoLogLevel = Enum.TryParse<LogEventLevel>(Environment.GetEnvironmentVariable("SYTETO_LOG_LEVEL"), true, out var level)
            ? level
            : LogEventLevel.Information;
        ManagedTlsHostname = Environment.GetEnvironmentVariable("SYTETO_MANAGED_TLS_HOSTNAME");

        var certPath = Environment.GetEnvironmentVariable("TLS_PEM_PATH");
        var keyPath = Environment.GetEnvironmentVariable("TLS_KEY_PATH");
        CustomerManagedTlsEnabled = !string.IsNullOrEmpty(certPath) && !string.IsNullOrEmpty(keyPath);
        CustomerManagedTlsCertificate = null;
        if (CustomerManagedTlsEnabled)
        {
            try
            {
                CustomerManagedTlsCertificate = X509Certificate2.CreateFromPemFile(certPath!, keyPath);
            }
            catch (Exception ex) when (ex is IOException or CryptographicException or ArgumentException)
            {
            }
        }
    }

    private static bool IsTrue(string name) =>
        string.Equals(Environment.GetEnvironmentVariable(name), "true", StringComparison.OrdinalIgnoreCase);

    public static bool HttpPortDisabled() => _httpPortDisabled;

    public static bool MetricsEnabled() => _metricsEnabled;

    public static Ports GetPorts() => new(5000, 5443);

    public static Ports GetMetricPorts() => new(9090, 9443);

    public static void MarkKestrelConfigurationState() => IsKestrelAlreadyConfigured = true;

    public static void SetHttpsEndpoints(IConfigurationRoot root, string? certPath = null, string? keyPath = null)
    {
        var provider = (KestrelConfigurationProvider)root.Providers.First(p => p is KestrelConfigurationProvider);
        var endpoints = new List<(string Name, int Port)> { ("Https", GetPorts().Https) };
        if (MetricsEnabled())
        {
            endpoints.Add(("HttpsPrometheus", GetMetricPorts().Https));
        }

        foreach (var (name, port) in endpoints)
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
        var certificate = CustomerManagedTlsCertificate;
        if (certificate == null || root == null)
        {
            return;
        }

        wrapper.ConfigureHttpsDefaults(options => options.ServerCertificate = certificate);
        if (!root.GetSection("Kestrel:Endpoints:Https").Exists())
        {
            SetHttpsEndpoints(root);
        }
    }

    public static void ConfigureHttps(HttpsConnectionAdapterOptions options, string? certPath, string? keyPath) =>
        options.ServerCertificate = X509Certificate2.CreateFromPemFile(certPath!, keyPath);
}
