namespace Syteto.AgentController.Business.Helpers.Interfaces;

public interface IAgentControllerHelper
{
    string GetTenantId();
    string GetDeviceCode();
    string GetAgentControllerId();
}
