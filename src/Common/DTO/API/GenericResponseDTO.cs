/*
 * Success flag and message, used here as the body of error answers.
 */
namespace Syteto.Common.DTO.API;

public class GenericResponseDTO
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
