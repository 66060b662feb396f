/*
 * Hands out an agent token wrapped with the status of getting it.
 */
namespace Syteto.AgentController.Business.Services.TokenService.Interfaces;

public interface ITokenService
{
    Task<ApiResponseDTO<TokenDTO>> GetToken();
}
