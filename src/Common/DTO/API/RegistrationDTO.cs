/*
 * Id and client secret pair; both start as empty strings, not null.
 */
namespace Syteto.Common.DTO.API;

public class RegistrationDTO
{
    public string AgentControllerId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
}
