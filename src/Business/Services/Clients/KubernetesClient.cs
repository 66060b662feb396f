using System.Text;
using k8s;
using k8s.Autorest;
using k8s.Models;

namespace Syteto.AgentController.Business.Services.Clients;

public class KubernetesClient : IKubernetesClient
{
    private const string ServiceAccountTokenPath = "/var/run/secrets/kubernetes.io/serviceaccount/token";

    public static string GetServiceAccountToken() =>
        File.Exists(ServiceAccountTokenPath) ? File.ReadAllText(ServiceAccountTokenPath).Trim() : string.Empty;

    private static T? Call<T>(Func<ICoreV1Operations, string, T> call, Func<ICoreV1Operations, string, T>? whenMissing = null)
    {
        var config = KubernetesClientConfiguration.InClusterConfig();
        using var client = new Kubernetes(config);
        try
        {
            return call(client.CoreV1, config.Namespace);
        }
        catch (HttpOperationException ex) when (ex.Response.StatusCode == HttpStatusCode.NotFound)
        {
            return whenMissing == null ? default : whenMissing(client.CoreV1, config.Namespace);
        }
    }

    public string? ReadSecret(string name) =>
        Call((api, ns) => api.ReadNamespacedSecret(name, ns))?.Data?.TryGetValue("value", out var value) == true ? Encoding.UTF8.GetString(value) : null;

    public void WriteSecret(string name, string value)
    {
        var secret = new V1Secret { Metadata = new() { Name = name }, Data = new Dictionary<string, byte[]> { ["value"] = Encoding.UTF8.GetBytes(value) } };
        Call((api, ns) => api.ReplaceNamespacedSecret(secret, name, ns), (api, ns) => api.CreateNamespacedSecret(secret, ns));
    }
}
