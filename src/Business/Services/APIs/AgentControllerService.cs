namespace Syteto.AgentController.Business.Services.APIs;

public class AgentControllerService(IApiClient apiClient, SytetoUrlService urlService, IAgentControllerHelper agentControllerHelper) : IAgentControllerService
{
    public Task<ApiResponseDTO<RegistrationDTO>> Register(object request) =>
        apiClient.Post<RegistrationDTO>(urlService.GetEdgeCtrl(agentControllerHelper.GetTenantId(), "/api/v1/agent-controllers/register"), request);
}
