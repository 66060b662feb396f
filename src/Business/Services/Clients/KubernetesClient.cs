using System.Text;
using k8s;
using k8s.Autorest;
using k8s.Models;

namespace Syteto.AgentController.Business.Services.Clients;

public class KubernetesClient : IKubernetesClient
{
    private const string ServiceAccountTokenPath = "/var/run/secrets/kubernetes.io/serviceaccount/token";
    private const string SecretKey = "value";

    public static string GetServiceAccountToken() =>
        File.Exists(ServiceAccountTokenPath) ? File.ReadAllText(ServiceAccountTokenPath).Trim() : string.Empty;

    public string? ReadSecret(string name)
    {
        var config = KubernetesClientConfiguration.InClusterConfig();
        using var client = new Kubernetes(config);
        try
        {
            var secret = client.CoreV1.ReadNamespacedSecret(name, config.Namespace);
            return secret.Data != null && secret.Data.TryGetValue(SecretKey, out var value) ? Encoding.UTF8.GetString(value) : null;
        }
        catch (HttpOperationException ex) when (ex.Response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public void WriteSecret(string name, string value)
    {
        var config = KubernetesClientConfiguration.InClusterConfig();
        using var client = new Kubernetes(config);
        var secret = new V1Secret
        {
            Metadata = new V1ObjectMeta { Name = name, NamespaceProperty = config.Namespace },
            Data = new Dictionary<string, byte[]> { [SecretKey] = Encoding.UTF8.GetBytes(value) }
        };
        try
        {
            client.CoreV1.ReplaceNamespacedSecret(secret, name, config.Namespace);
        }
        catch (HttpOperationException ex) when (ex.Response.StatusCode == HttpStatusCode.NotFound)
        {
            client.CoreV1.CreateNamespacedSecret(secret, config.Namespace);
        }
    }
}
