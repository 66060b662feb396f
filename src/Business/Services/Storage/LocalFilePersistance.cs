/*
 * Keeps storage JSON in storage.json in the agent controller folder; a missing file loads as null,
 * and each save overwrites the whole file.
 */
namespace Syteto.AgentController.Business.Services.Storage;

public class LocalFilePersistance : IStoragePersistance
{
    private static readonly string _path = Path.Combine(PathHelper.AgentControllerPath, "storage.json");

    public string? Load() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Save(string content) => File.WriteAllText(_path, content);
}
