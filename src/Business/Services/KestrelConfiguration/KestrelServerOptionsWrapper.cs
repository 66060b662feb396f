using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace Syteto.AgentController.Business.Services.KestrelConfiguration;

public class KestrelServerOptionsWrapper(KestrelServerOptions options)
{
    public void ConfigureHttpsDefaults(Action<HttpsConnectionAdapterOptions> configure) => options.ConfigureHttpsDefaults(configure);
}
