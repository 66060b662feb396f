using Serilog;
using Syteto.AgentController.Business.Managers;

namespace Syteto.AgentController.Business.Services.BackgroundServices;

public class LifecycleHostedService(WindowsServiceManager windowsServiceManager, ILogger<LifecycleHostedService> logger) : IHostedService
{
    private static readonly Action<Microsoft.Extensions.Logging.ILogger, bool, Exception?> LOGStarted =
        LoggerMessage.Define<bool>(
            LogLevel.Information, EventIdGenerator.Generate(LogEvents.AgentController.LifecycleHostedService.Started), "Agent Controller started; running as a Windows service: {IsWindowsService}");

    public Task StartAsync(CancellationToken cancellationToken)
    {
        LOGStarted(logger, windowsServiceManager.IsWindowsService(), null);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Log.CloseAndFlush();
        return Task.CompletedTask;
    }
}
