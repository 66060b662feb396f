// Stand-in for the prometheus-net.SystemMetrics package, which no registry here serves.
namespace Prometheus.SystemMetrics;

public interface ISystemMetricCollector
{
    void CreateMetrics(IMetricFactory factory);
    void UpdateMetrics();
}
