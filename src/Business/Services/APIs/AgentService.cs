namespace Syteto.AgentController.Business.Services.APIs;

public class AgentService : IAgentService
{
}
