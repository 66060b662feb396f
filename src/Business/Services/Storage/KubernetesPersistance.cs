/*
 * Keeps the whole storage JSON as one Kubernetes secret with a fixed name, read and written
 * through the Kubernetes client.
 */
namespace Syteto.AgentController.Business.Services.Storage;

public class KubernetesPersistance(IKubernetesClient kubernetesClient) : IStoragePersistance
{
    private const string SecretName = "syteto-agent-controller";

    public string? Load() => kubernetesClient.ReadSecret(SecretName);

    public void Save(string content) => kubernetesClient.WriteSecret(SecretName, content);
}
