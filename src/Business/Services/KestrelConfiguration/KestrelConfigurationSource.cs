namespace Syteto.AgentController.Business.Services.KestrelConfiguration;

public class KestrelConfigurationSource : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder) => new KestrelConfigurationProvider();
}
