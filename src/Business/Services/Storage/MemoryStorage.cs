/*
 * Keeps values for the life of the process in a concurrent dictionary: a missing key reads as an
 * empty string, never null, and a set overwrites. Subclasses override only the set.
 */
using System.Collections.Concurrent;

namespace Syteto.AgentController.Business.Services.Storage;

public class MemoryStorage : IValueStorage
{
    protected readonly ConcurrentDictionary<string, string> _values = new();

    public string GetSensitiveValue(string key) => _values.TryGetValue(key, out var value) ? value : string.Empty;

    public virtual void SetSensitiveValue(string key, string value) => _values[key] = value;
}
