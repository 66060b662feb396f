// Stand-in for the prometheus-net.SystemMetrics package, which no registry here serves.
namespace Prometheus.SystemMetrics.Collectors;

public class LinuxCpuUsageCollector : ISystemMetricCollector
{
    private static readonly string[] _modes = ["user", "nice", "system", "idle", "iowait", "irq", "softirq", "steal"];
    private Counter? _cpuSeconds;

    public void CreateMetrics(IMetricFactory factory) =>
        _cpuSeconds = factory.CreateCounter("node_cpu_seconds_total", "Seconds the CPUs spent in each mode.", ["mode"]);

    public void UpdateMetrics()
    {
        // The first line of /proc/stat sums all CPUs, in clock ticks of 1/100 s.
        var ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
        for (var i = 0; i < _modes.Length && i < ticks.Length; i++)
        {
            _cpuSeconds?.WithLabels(_modes[i]).IncTo(double.Parse(ticks[i]) / 100);
        }
    }
}
