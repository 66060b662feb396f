/*
 * Agent token as served; ExpiresIn counts seconds and sets how long TokenService reuses it.
 */
namespace Syteto.Common.DTO.API;

public class TokenDTO
{
    public string AccessToken { get; set; } = string.Empty;
    public string TokenType { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
}
