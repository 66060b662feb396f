/*
 * Makes one uncached request for an agent token; TokenService caches its successful answers.
 */
namespace Syteto.AgentController.Business.Services.TokenService.Interfaces;

public interface ITokenRequestService
{
    Task<ApiResponseDTO<TokenDTO>> RequestToken();
}
