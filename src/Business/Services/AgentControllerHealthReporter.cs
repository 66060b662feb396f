using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Syteto.Common.Services;

namespace Syteto.AgentController.Business.Services;

public static class AgentControllerHealthReporter
{
    private static IStateService? _stateService;
    private static IEnvironmentService? _environmentService;
    private static IGrpcChannelWrapper? _grpcChannelWrapper;

    public static HealthCheckOptions Options { get; } = new()
    {
        ResponseWriter = (context, report) => context.Response.WriteAsJsonAsync(new
        {
            status = report.Status.ToString(),
            version = HealthReporter.Version,
            hostName = _environmentService?.GetHostName(),
            registered = _stateService?.IsRegistered,
            edgeController = _grpcChannelWrapper?.State.ToString()
        })
    };

    public static void InitService(IStateService? stateService, IEnvironmentService? environmentService, IGrpcChannelWrapper? grpcChannelWrapper)
    {
        _stateService = stateService;
        _environmentService = environmentService;
        _grpcChannelWrapper = grpcChannelWrapper;
    }
}
