namespace Syteto.AgentController.Business.Services.Interfaces;

public interface IEnvironmentService
{
    string GetHostName();
}
