/*
 * Answers Error/Error500 with status 500 and a fixed failure message in the GenericResponseDTO
 * shape.
 */
using Microsoft.AspNetCore.Mvc;

namespace Syteto.AgentController.Controllers;

[Route("Error")]
public class ErrorController : ControllerBase
{
    [Route("Error500")]
    public IActionResult Error500() =>
        StatusCode(StatusCodes.Status500InternalServerError, new GenericResponseDTO { Success = false, Message = "An internal error occurred." });
}
