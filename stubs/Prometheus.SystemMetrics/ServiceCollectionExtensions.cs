// Stand-in for the prometheus-net.SystemMetrics package, which no registry here serves.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Prometheus.SystemMetrics;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers no collectors whatever the flag, unlike the package's default.
    /// </summary>
    public static IServiceCollection AddSystemMetrics(this IServiceCollection services, bool registerDefaultCollectors = true) =>
        services.AddHostedService<SystemMetricsHostedService>();

    public static IServiceCollection AddSystemMetricCollector<T>(this IServiceCollection services) where T : class, ISystemMetricCollector =>
        services.AddSingleton<ISystemMetricCollector, T>();
}
