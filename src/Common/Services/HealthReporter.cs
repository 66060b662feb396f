/*
 * Reads the assembly's informational version once; without that attribute the version is an empty
 * string.
 */
using System.Reflection;

namespace Syteto.Common.Services;

public static class HealthReporter
{
    public static string Version { get; } =
        typeof(HealthReporter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
}
