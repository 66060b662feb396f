using Syteto.AgentController.Business.Services.APIs.Interfaces;

namespace Syteto.AgentController.Business.Services.APIs;

public class AgentService : IAgentService
{
}
