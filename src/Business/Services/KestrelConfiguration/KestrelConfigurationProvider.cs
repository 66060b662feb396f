namespace Syteto.AgentController.Business.Services.KestrelConfiguration;

public class KestrelConfigurationProvider : ConfigurationProvider
{
    public void Reload() => OnReload();
}
