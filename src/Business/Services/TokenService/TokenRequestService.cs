/*
 * Posts the stored agent controller id and client secret to the tenant's edge controller token
 * endpoint and returns the API client's response unchanged. Nothing is checked or cached here, so
 * missing values go out as empty strings.
 */
namespace Syteto.AgentController.Business.Services.TokenService;

public class TokenRequestService(IApiClient apiClient, IValueStorage storage, SytetoUrlService urlService, IAgentControllerHelper agentControllerHelper) : ITokenRequestService
{
    public Task<ApiResponseDTO<TokenDTO>> RequestToken() =>
        apiClient.Post<TokenDTO>(
            urlService.GetEdgeCtrl(agentControllerHelper.GetTenantId(), "/api/v1/agent-controllers/token"),
            new
            {
                agentControllerId = storage.GetSensitiveValue("agent_controller_id"),
                clientSecret = storage.GetSensitiveValue("client_secret")
            });
}
