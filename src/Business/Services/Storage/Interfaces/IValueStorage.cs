/*
 * Key-value store for values such as the agent controller id and client secret.
 */
namespace Syteto.AgentController.Business.Services.Storage.Interfaces;

public interface IValueStorage
{
    string GetSensitiveValue(string key);
    void SetSensitiveValue(string key, string value);
}
