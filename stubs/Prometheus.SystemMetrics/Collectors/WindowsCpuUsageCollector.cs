// Stand-in for the prometheus-net.SystemMetrics package, which no registry here serves.
using System.Runtime.InteropServices;

namespace Prometheus.SystemMetrics.Collectors;

public class WindowsCpuUsageCollector : ISystemMetricCollector
{
    private Counter? _cpuSeconds;

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    public void CreateMetrics(IMetricFactory factory) =>
        _cpuSeconds = factory.CreateCounter("node_cpu_seconds_total", "Seconds the CPUs spent in each mode.", ["mode"]);

    public void UpdateMetrics()
    {
        // Times come in 100 ns units; kernel time includes idle time.
        if (_cpuSeconds != null && GetSystemTimes(out var idle, out var kernel, out var user))
        {
            _cpuSeconds.WithLabels("idle").IncTo(idle / 1e7);
            _cpuSeconds.WithLabels("system").IncTo((kernel - idle) / 1e7);
            _cpuSeconds.WithLabels("user").IncTo(user / 1e7);
        }
    }
}
