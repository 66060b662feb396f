namespace Syteto.AgentController.Business.Services.Clients;

public class AWSClient(IConfiguration configuration) : IAWSClient
{
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(configuration["SYTETO_METADATA_ENDPOINT"] ?? "http://169.254.169.254"),
        Timeout = TimeSpan.FromSeconds(3)
    };

    public async Task<string?> GetInstanceIdentityDocument()
    {
        try
        {
            using var tokenRequest = new HttpRequestMessage(HttpMethod.Put, "/latest/api/token");
            tokenRequest.Headers.Add("X-aws-ec2-metadata-token-ttl-seconds", "60");
            using var tokenResponse = (await _httpClient.SendAsync(tokenRequest)).EnsureSuccessStatusCode();
            using var documentRequest = new HttpRequestMessage(HttpMethod.Get, "/latest/dynamic/instance-identity/pkcs7");
            documentRequest.Headers.Add("X-aws-ec2-metadata-token", await tokenResponse.Content.ReadAsStringAsync());
            using var documentResponse = (await _httpClient.SendAsync(documentRequest)).EnsureSuccessStatusCode();
            return await documentResponse.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
