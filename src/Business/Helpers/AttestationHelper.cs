using Syteto.AgentController.Business.Services.Clients;

namespace Syteto.AgentController.Business.Helpers;

public class AttestationHelper(IAWSClient awsClient, IAzureClient azureClient)
{
    public async Task<(string Provider, string Document)?> GetAttestation()
    {
        var token = KubernetesClient.GetServiceAccountToken();
        if (!string.IsNullOrEmpty(token))
        {
            return ("kubernetes", token);
        }

        if (await awsClient.GetInstanceIdentityDocument() is { } awsDocument)
        {
            return ("aws", awsDocument);
        }

        return await azureClient.GetAttestedDocument() is { } azureDocument ? ("azure", azureDocument) : null;
    }
}
