// Stand-in for the cloud, which can't be had here: registration, agent tokens, the edge controller's gRPC
// API, instance metadata and Kubernetes secrets, in memory. Args: <port> <certificate file> [<days>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Cloud;

var caRequest = new CertificateRequest("CN=localhost", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddDnsName("*.ec.localhost");
caRequest.CertificateExtensions.Add(names.Build());
var ca = CommanderService.Ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
CommanderService.Days = args.Length > 2 ? double.Parse(args[2]) : 30;
File.WriteAllText(args[1], ca.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(int.Parse(args[0]), listen => listen.UseHttps(ca)));
builder.Services.AddGrpc();
var app = builder.Build();
app.MapGrpcService<CommanderService>();

var secrets = new ConcurrentDictionary<string, string>();
var usedCodes = new ConcurrentDictionary<string, bool>();
var metadataTokens = new ConcurrentDictionary<string, bool>();
var kubernetesSecrets = new ConcurrentDictionary<string, JsonObject>();

IResult Error(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);
string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
string Attest(string provider) =>
    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"provider\":\"{provider}\",\"instanceId\":\"{Environment.MachineName}\"}}"));

app.MapPost("/api/v1/agent-controllers/register", (JsonObject body) =>
{
    var code = (string?)body["deviceCode"];
    var id = (string?)body["agentControllerId"];
    if (!string.IsNullOrEmpty(code))
    {
        if (!usedCodes.TryAdd(code, true))
        {
            return Error(400, "The device code was already used.");
        }

        id = "ac-" + NewSecret()[..12];
    }
    else if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty((string?)body["document"]))
    {
        return Error(400, "A device code, or an id with an attestation, is required.");
    }

    Console.WriteLine($"Registered {id} by {(code != null ? "device code" : body["provider"] + " attestation")}");
    return Results.Json(new { agentControllerId = id, clientSecret = secrets[id] = NewSecret() });
});

app.MapPost("/api/v1/agent-controllers/token", (JsonObject body) =>
{
    var id = (string?)body["agentControllerId"] ?? string.Empty;
    if (!secrets.TryGetValue(id, out var secret) || secret != (string?)body["clientSecret"])
    {
        return Error(401, "Unknown agent controller or wrong client secret.");
    }

    var token = NewSecret();
    CommanderService.Tokens[token] = id;
    return Results.Json(new { accessToken = token, tokenType = "Bearer", expiresIn = 3600 });
});

// Real AWS instance metadata requires an X-aws-ec2-metadata-token-ttl-seconds header here and
// expires its tokens; this stub needs no header, and its tokens never expire.
app.MapPut("/latest/api/token", () =>
{
    var token = NewSecret();
    metadataTokens[token] = true;
    return token;
});
// Unlike AWS, this gives base64 JSON, not a signed PKCS7 document.
app.MapGet("/latest/dynamic/instance-identity/pkcs7", (HttpRequest request) =>
    metadataTokens.ContainsKey(request.Headers["X-aws-ec2-metadata-token"].ToString())
        ? Results.Text(Attest("aws"))
        : Error(401, "A metadata token is required."));
// Azure also requires an api-version query parameter, which this stub doesn't check.
app.MapGet("/metadata/attested/document", (HttpRequest request) =>
    request.Headers["Metadata"] == "true"
        ? Results.Json(new { encoding = "pkcs7", signature = Attest("azure") })
        : Error(400, "The Metadata header is required."));

app.MapGet("/api/v1/namespaces/{ns}/secrets/{name}", (string ns, string name) =>
    kubernetesSecrets.TryGetValue($"{ns}/{name}", out var secret) ? Results.Json(secret) : Error(404, $"Secret {ns}/{name} not found."));
app.MapPut("/api/v1/namespaces/{ns}/secrets/{name}", (string ns, string name, JsonObject secret) =>
    kubernetesSecrets.TryGetValue($"{ns}/{name}", out var old) && kubernetesSecrets.TryUpdate($"{ns}/{name}", secret, old)
        ? Results.Json(secret)
        : Error(404, $"Secret {ns}/{name} not found."));
// Kubernetes answers an existing name with 409 Conflict, but this stub gives 400; none of these
// secret routes check authorization as Kubernetes does.
app.MapPost("/api/v1/namespaces/{ns}/secrets", (string ns, JsonObject secret) =>
    kubernetesSecrets.TryAdd($"{ns}/{secret["metadata"]?["name"]}", secret)
        ? Results.Json(secret, statusCode: 201)
        : Error(400, "The secret already exists."));

Console.WriteLine($"Cloud stand-in listening on https://localhost:{args[0]}");
app.Run();
