// Stand-in for the prometheus-net.SystemMetrics package, which no registry here serves.
using Microsoft.Extensions.Hosting;

namespace Prometheus.SystemMetrics;

internal class SystemMetricsHostedService(IEnumerable<ISystemMetricCollector> collectors) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        foreach (var collector in collectors)
        {
            collector.CreateMetrics(Metrics.WithCustomRegistry(Metrics.DefaultRegistry));
        }

        Metrics.DefaultRegistry.AddBeforeCollectCallback(() =>
        {
            foreach (var collector in collectors)
            {
                collector.UpdateMetrics();
            }
        });
        return Task.CompletedTask;
    }
}
