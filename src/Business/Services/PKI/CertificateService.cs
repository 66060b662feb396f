namespace Syteto.AgentController.Business.Services.PKI;

public class CertificateService(IAgentControllerCommanderClientWrapper commanderClient) : ICertificateService
{
    public async Task<X509Certificate2> RequestCertificate(string subject, string purpose)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var csr = new CertificateRequest($"CN={subject}", key, HashAlgorithmName.SHA256).CreateSigningRequestPem();
        using var certificate = X509Certificate2.CreateFromPem(await commanderClient.SignCertificate(csr, purpose));
        return certificate.CopyWithPrivateKey(key);
    }

    public static bool NeedsRenewal(X509Certificate2? certificate) =>
        certificate == null || certificate.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(7);
}
