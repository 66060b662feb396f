namespace Syteto.AgentController.Business.Services;

public class InstanceRegistrationService(AttestationHelper attestationHelper, IAgentControllerHelper agentControllerHelper) : IInstanceRegistrationService
{
    public async Task<object?> GetRegistrationRequest()
    {
        var agentControllerId = agentControllerHelper.GetAgentControllerId();
        if (string.IsNullOrEmpty(agentControllerId) || await attestationHelper.GetAttestation() is not { } attestation)
        {
            return null;
        }

        return new { agentControllerId, provider = attestation.Provider, document = attestation.Document };
    }
}
