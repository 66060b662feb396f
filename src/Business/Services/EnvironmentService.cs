using System.Net;
using Syteto.AgentController.Business.Services.Interfaces;

namespace Syteto.AgentController.Business.Services;

public class EnvironmentService : IEnvironmentService
{
    public string GetHostName() => Dns.GetHostName();
}
