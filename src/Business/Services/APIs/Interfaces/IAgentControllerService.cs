namespace Syteto.AgentController.Business.Services.APIs.Interfaces;

public interface IAgentControllerService
{
    Task<ApiResponseDTO<RegistrationDTO>> Register(object request);
}
