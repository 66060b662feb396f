using Grpc.Core;
using Grpc.Net.Client;

namespace Syteto.AgentController.Business.Services.Clients;

public class GrpcChannelWrapper(ILogger<GrpcChannelWrapper>? logger, GrpcChannel channel) : IGrpcChannelWrapper
{
    public GrpcChannel Channel => channel;

    public ConnectivityState State => channel.State;
}
