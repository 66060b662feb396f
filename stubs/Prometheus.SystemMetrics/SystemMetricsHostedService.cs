// Stand-in for the prometheus-net.SystemMetrics package, which no registry here serves.
using Microsoft.Extensions.Hosting;

namespace Prometheus.SystemMetrics;

internal class SystemMetricsHostedService(IEnumerable<ISystemMetricCollector> collectors) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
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

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
