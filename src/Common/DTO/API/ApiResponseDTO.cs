/*
 * Wraps an HTTP status with a typed result, an error body, or neither.
 */
namespace Syteto.Common.DTO.API;

public class ApiResponseDTO<T>
{
    public HttpStatusCode StatusCode { get; set; }
    public T? Result { get; set; }
    public GenericResponseDTO? ErrorResult { get; set; }
}
