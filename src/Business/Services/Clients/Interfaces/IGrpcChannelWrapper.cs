using Grpc.Core;

namespace Syteto.AgentController.Business.Services.Clients.Interfaces;

public interface IGrpcChannelWrapper
{
    ConnectivityState State { get; }
}
