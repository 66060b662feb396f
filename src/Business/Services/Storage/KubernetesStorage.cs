/*
 * Behaves exactly as FileStorage over whatever persistence it is given.
 */
namespace Syteto.AgentController.Business.Services.Storage;

public class KubernetesStorage(IStoragePersistance persistance) : FileStorage(persistance)
{
}
