namespace Syteto.AgentController.Business.Services.Interfaces;

public interface IRegistrationService
{
    Task<bool> Register();
}
