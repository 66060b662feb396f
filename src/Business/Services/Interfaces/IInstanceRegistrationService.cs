namespace Syteto.AgentController.Business.Services.Interfaces;

public interface IInstanceRegistrationService
{
    Task<object?> GetRegistrationRequest();
}
