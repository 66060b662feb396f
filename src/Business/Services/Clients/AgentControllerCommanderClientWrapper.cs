using Grpc.Core;
using Microsoft.Extensions.Options;
using Syteto.AgentController.Business.Config;
using Syteto.API.EdgeController.V1;
using static Syteto.API.EdgeController.V1.AgentControllerCommander;

namespace Syteto.AgentController.Business.Services.Clients;

public class AgentControllerCommanderClientWrapper(
    AgentControllerCommanderClient client,
    ITokenService tokenService,
    IOptions<EdgeCommanderConfig> config) : IAgentControllerCommanderClientWrapper
{
    private async Task<Metadata> GetHeaders()
    {
        var token = await tokenService.GetToken();
        if (token.Result == null)
        {
            throw new InvalidOperationException($"No token for the edge controller: {token.ErrorResult?.Message}");
        }

        return new() { { "authorization", $"Bearer {token.Result.AccessToken}" }, { "x-tenant-id", config.Value.TenantId ?? string.Empty } };
    }

    public async Task ReportHealth(ReportHealthRequest request) => await client.ReportHealthAsync(request, await GetHeaders());

    public async Task ReportTlsCertificate(ReportTlsCertificateRequest request) => await client.ReportTlsCertificateAsync(request, await GetHeaders());

    public async Task<string> SignCertificate(string csr, string purpose) =>
        (await client.SignCertificateAsync(new() { Csr = csr, Purpose = purpose }, await GetHeaders())).Certificate;
}
