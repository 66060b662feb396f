using Microsoft.Extensions.Hosting.WindowsServices;

namespace Syteto.AgentController.Business.Managers;

public class WindowsServiceManager
{
    public bool IsWindowsService() => WindowsServiceHelpers.IsWindowsService();
}
