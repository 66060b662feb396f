/*
 * Exposes whether this agent controller is registered, two settable certificates, a way to get an
 * agent token, and Kerberos attestation data.
 */
namespace Syteto.AgentController.Business.Services.StateService.Interfaces;

public interface IStateService
{
    bool IsRegistered { get; }
    X509Certificate2? KerberosAttestationCertificate { get; set; }
    X509Certificate2? ManagedTlsCertificate { get; set; }
    Task<ApiResponseDTO<TokenDTO>> GetAgentToken();
    object? GetKerberosAttestationInfo();
}
