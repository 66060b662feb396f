/*
 * Adds persistence to MemoryStorage's dictionary: the constructor loads the saved JSON object
 * once, and every write saves the whole dictionary again as one JSON text.
 */
using System.Text.Json;

namespace Syteto.AgentController.Business.Services.Storage;

public class FileStorage : MemoryStorage
{
    private readonly IStoragePersistance _persistance;

    public FileStorage(IStoragePersistance persistance)
    {
        _persistance = persistance;
        var content = persistance.Load();
        if (!string.IsNullOrEmpty(content))
        {
            // Null or empty content starts an empty store; content that is not a JSON object of
            // strings makes the constructor throw.
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(content)!)
            {
                _values[key] = value;
            }
        }
    }

    public override void SetSensitiveValue(string key, string value)
    {
        // Setting and saving happen together under the lock, so saves run one at a time and always
        // hold the newest values.
        lock (_persistance)
        {
            base.SetSensitiveValue(key, value);
            _persistance.Save(JsonSerializer.Serialize(_values));
        }
    }
}
