namespace Syteto.AgentController.Business.Helpers;

public static class PathHelper
{
    public static string AgentControllerPath => AppContext.BaseDirectory;
}
