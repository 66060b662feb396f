namespace Syteto.AgentController.Business.Services.APIs.Interfaces;

public interface IApiClient
{
    Task<ApiResponseDTO<T>> Post<T>(string url, object body);
}
