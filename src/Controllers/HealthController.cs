/*
 * Declares an empty controller class with no routes or actions of its own.
 */
using Microsoft.AspNetCore.Mvc;

namespace Syteto.AgentController.Controllers
{
    public class HealthController : ControllerBase
    {
    }
}
