using System.Text.Json;

namespace Syteto.AgentController.Business.Services.Clients;

public class KerberosClient(IHttpContextAccessor httpContextAccessor, IValueStorage storage) : IKerberosClient
{
    public object? GetAttestationInfo(X509Certificate2 certificate)
    {
        var document = JsonSerializer.SerializeToUtf8Bytes(new
        {
            principal = httpContextAccessor.HttpContext?.User.Identity?.Name,
            agentControllerId = storage.GetSensitiveValue("agent_controller_id"),
            issuedAt = DateTimeOffset.UtcNow
        });
        using var key = certificate.GetECDsaPrivateKey()!;
        return new
        {
            document = Convert.ToBase64String(document),
            signature = Convert.ToBase64String(key.SignData(document, HashAlgorithmName.SHA256)),
            certificate = Convert.ToBase64String(certificate.RawData)
        };
    }
}
