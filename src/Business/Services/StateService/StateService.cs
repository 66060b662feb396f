/*
 * Derives registration from stored values and puts it in front of token requests: an unregistered
 * controller gets a 503 response built here, and the token service is never called. The two
 * certificates are plain settable properties. Attestation data is asked of the Kerberos client
 * only while a Kerberos certificate is set; otherwise the result is null.
 */
namespace Syteto.AgentController.Business.Services.StateService;

public class StateService(IValueStorage storage, ITokenService tokenService, IKerberosClient kerberosClient) : IStateService
{
    /// <summary>
    /// A missing key reads as an empty string in MemoryStorage-based stores, so a fresh store
    /// counts as unregistered; a null would count the same.
    /// </summary>
    public bool IsRegistered => !string.IsNullOrEmpty(storage.GetSensitiveValue("agent_controller_id"));

    public X509Certificate2? KerberosAttestationCertificate { get; set; }

    public X509Certificate2? ManagedTlsCertificate { get; set; }

    public async Task<ApiResponseDTO<TokenDTO>> GetAgentToken() => IsRegistered
        ? await tokenService.GetToken()
        : new()
        {
            StatusCode = HttpStatusCode.ServiceUnavailable,
            ErrorResult = new() { Success = false, Message = "Agent Controller is not registered." }
        };

    public object? GetKerberosAttestationInfo() =>
        KerberosAttestationCertificate is { } certificate ? kerberosClient.GetAttestationInfo(certificate) : null;
}
