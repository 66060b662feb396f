// Stand-in for the edge controller's gRPC API, part of the cloud stand-in.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Syteto.API.EdgeController.V1;

namespace Cloud;

public class CommanderService : AgentControllerCommander.AgentControllerCommanderBase
{
    public static readonly ConcurrentDictionary<string, string> Tokens = new();
    public static X509Certificate2 Ca = null!;
    public static double Days;

    private static string Caller(ServerCallContext context)
    {
        var token = context.RequestHeaders.GetValue("authorization")?.Replace("Bearer ", string.Empty);
        if (token == null || !Tokens.TryGetValue(token, out var id))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown bearer token."));
        }

        return $"{id} (tenant {context.RequestHeaders.GetValue("x-tenant-id")})";
    }

    public override Task<Empty> ReportHealth(ReportHealthRequest request, ServerCallContext context)
    {
        Console.WriteLine($"Health from {Caller(context)}: {request}");
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ReportTlsCertificate(ReportTlsCertificateRequest request, ServerCallContext context)
    {
        Console.WriteLine($"TLS certificate from {Caller(context)}: subject {request.Subject}, thumbprint {request.Thumbprint}, " +
            $"expires {DateTimeOffset.FromUnixTimeSeconds(request.NotAfter):o}");
        return Task.FromResult(new Empty());
    }

    public override Task<SignCertificateResponse> SignCertificate(SignCertificateRequest request, ServerCallContext context)
    {
        var caller = Caller(context);
        var csr = CertificateRequest.LoadSigningRequestPem(request.Csr, HashAlgorithmName.SHA256);
        if (request.Purpose == "managed-tls")
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(csr.SubjectName.Name[3..]);
            csr.CertificateExtensions.Add(names.Build());
        }

        var serial = RandomNumberGenerator.GetBytes(8);
        serial[0] &= 0x7f;
        using var certificate = csr.Create(Ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(Days), serial);
        Console.WriteLine($"Signed a {request.Purpose} certificate for {certificate.Subject} ({caller}), expires {certificate.NotAfter:o}");
        return Task.FromResult(new SignCertificateResponse { Certificate = certificate.ExportCertificatePem() });
    }
}
