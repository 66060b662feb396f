/*
 * Starts built programs through dotnet with environment settings and arguments, gathering their
 * standard output into a string that the waits poll. Agent starts the controller, CloudAgent adds
 * settings that point it at the local cloud and its CA file, and Cloud starts that cloud; each
 * returns only once a start line has been printed. Seen and Until poll every 100 ms for about 30
 * s, then assert and show the output. Tests run one at a time, since every process uses the same
 * ports and storage file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syteto.AgentController.Tests;

// Runs a built program of this repository as a user would, keeping what it prints.
public sealed class ProgramProcess : IDisposable
{
    public const string Local = "http://localhost:5000";
    /// <summary>
    /// Four levels above the test binaries: the repository root that the src and stubs paths below
    /// are relative to.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    /// <summary>
    /// Where the tests expect the controller's storage.json; the certificate files are written
    /// beside it.
    /// </summary>
    public static readonly string Storage = Root + "src/bin/Debug/net10.0/storage.json";
    public static readonly string[] Tls = [$"TLS_PEM_PATH={Storage}.pem", $"TLS_KEY_PATH={Storage}.key"];
    /// <summary>
    /// Accepts any server certificate and never follows redirects, so the self-signed local cloud
    /// is reachable and answers are seen as sent.
    /// </summary>
    public static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    private readonly Process _process;
    private string _output = string.Empty;

    private ProgramProcess(string dll, string[] settings, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet", [Root + dll, .. arguments]) { RedirectStandardOutput = true, WorkingDirectory = Root };
        foreach (var setting in settings)
        {
            // The limit of 2 keeps any later '=' in the value: A=b=c sets A to b=c.
            info.Environment[setting.Split('=')[0]] = setting.Split('=', 2)[1];
        }

        _process = Process.Start(info)!;
        // Output lines arrive on another thread; the lock keeps appends from being lost.
        _process.OutputDataReceived += (_, e) => { lock (_process) _output += e.Data + "\n"; };
        _process.BeginOutputReadLine();
    }

    public string Output => _output;

    public static Task<ProgramProcess> Agent(params string[] settings) =>
        new ProgramProcess("src/bin/Debug/net10.0/Syteto.AgentController.dll", settings).Seen("Application started");

    /// <summary>
    /// Defaults come first, so a caller's setting with the same name replaces them.
    /// </summary>
    public static Task<ProgramProcess> CloudAgent(params string[] settings) =>
        Agent(["SSL_CERT_FILE=/tmp/cloud-stand-in.pem", "SYTETO_STACK_DOMAIN=localhost:7443", "SYTETO_TENANT_ID=t1", .. settings]);

    /// <summary>
    /// Port 7443 and the CA file path must match what CloudAgent passes; days sets how long signed
    /// certificates last.
    /// </summary>
    public static Task<ProgramProcess> Cloud(int days = 30) =>
        new ProgramProcess("stubs/Cloud/bin/Debug/net10.0/Cloud.dll", [], "7443", "/tmp/cloud-stand-in.pem", $"{days}").Seen("Cloud stand-in listening");

    public async Task<ProgramProcess> Seen(string text)
    {
        await Until(() => Task.FromResult(_output.Contains(text)), () => $"'{text}' not in:\n{_output}");
        return this;
    }

    public static async Task Until(Func<Task<bool>> condition, Func<string> failure)
    {
        // 300 tries at 100 ms give about 30 seconds; the condition is checked once more for the
        // assertion.
        for (var i = 0; i < 300 && !await condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(await condition(), failure());
    }

    public static string WriteCertificate(string subject)
    {
        // Self-signed for 30 days and written where Tls points; the returned thumbprint lets a
        // test find the certificate in the cloud's log.
        using var certificate = new CertificateRequest(subject, ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(Storage + ".pem", certificate.ExportCertificatePem());
        File.WriteAllText(Storage + ".key", certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem());
        return certificate.Thumbprint;
    }

    public static Task<HttpResponseMessage> PostToken(bool withHeader = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Local}/api/token");
        if (withHeader)
        {
            // The token endpoint answers 400 without this header.
            request.Headers.Add("X-Syteto-AgentProxy", "proxy-1");
        }

        return Http.SendAsync(request);
    }

    public static async Task<JsonElement> Health() => JsonDocument.Parse(await Http.GetStringAsync($"{Local}/health")).RootElement;

    public static async Task<bool> Registered() => (await Health()).GetProperty("registered").GetBoolean();

    public static async Task AssertAnswer(Task<HttpResponseMessage> request, int status, string body)
    {
        var response = await request;
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(body, await response.Content.ReadAsStringAsync());
    }

    public void Dispose()
    {
        // Kill(true) ends child processes too, and waiting lets the process exit before the next
        // test starts on the same port.
        _process.Kill(true);
        _process.WaitForExit();
    }
}
