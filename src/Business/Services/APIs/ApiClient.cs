using System.Text.Json;

namespace Syteto.AgentController.Business.Services.APIs;

public class ApiClient(HttpClient httpClient) : IApiClient
{
    public async Task<ApiResponseDTO<T>> Post<T>(string url, object body)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync(url, body);
            if (response.IsSuccessStatusCode)
            {
                return new() { StatusCode = response.StatusCode, Result = await response.Content.ReadFromJsonAsync<T>() };
            }

            GenericResponseDTO? error = null;
            try
            {
                error = await response.Content.ReadFromJsonAsync<GenericResponseDTO>();
            }
            catch (JsonException)
            {
            }

            return new()
            {
                StatusCode = response.StatusCode,
                ErrorResult = error?.Message != null ? error : new() { Message = response.ReasonPhrase }
            };
        }
        catch (HttpRequestException ex)
        {
            return new() { StatusCode = HttpStatusCode.ServiceUnavailable, ErrorResult = new() { Message = ex.Message } };
        }
    }
}
