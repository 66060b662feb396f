namespace Syteto.AgentController.Business.Services.Clients;

public class AzureClient(IConfiguration configuration) : IAzureClient
{
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(configuration["SYTETO_METADATA_ENDPOINT"] ?? "http://169.254.169.254"),
        Timeout = TimeSpan.FromSeconds(3)
    };

    public async Task<string?> GetAttestedDocument()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/metadata/attested/document?api-version=2020-09-01");
            request.Headers.Add("Metadata", "true");
            using var response = (await _httpClient.SendAsync(request)).EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
