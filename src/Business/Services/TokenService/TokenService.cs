/*
 * Reuses the last successful token until a minute before it expires; otherwise it resolves a token
 * request service in a new scope and asks again. Failures are returned but never cached, so the
 * next call asks again.
 */
namespace Syteto.AgentController.Business.Services.TokenService;

public class TokenService(IServiceScopeFactory scopeFactory) : ITokenService
{
    private (TokenDTO Token, DateTime RenewAt)? _cached;

    public async Task<ApiResponseDTO<TokenDTO>> GetToken()
    {
        if (_cached is { } cached && DateTime.UtcNow < cached.RenewAt)
        {
            return new() { StatusCode = HttpStatusCode.OK, Result = cached.Token };
        }

        using var scope = scopeFactory.CreateScope();
        var response = await scope.ServiceProvider.GetRequiredService<ITokenRequestService>().RequestToken();
        if (response.StatusCode == HttpStatusCode.OK && response.Result != null)
        {
            // ExpiresIn 3600 renews after 3540 seconds; 60 or less is already due, so every call
            // requests a new token.
            _cached = (response.Result, DateTime.UtcNow.AddSeconds(response.Result.ExpiresIn - 60));
        }

        return response;
    }
}
