/*
 * Raw text backend for FileStorage: Load gives the saved text or null, and Save replaces it.
 */
namespace Syteto.AgentController.Business.Services.Storage.Interfaces;

public interface IStoragePersistance
{
    string? Load();
    void Save(string content);
}
