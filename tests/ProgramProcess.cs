using System.Diagnostics;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syteto.AgentController.Tests;

// Runs a built program of this repository as a user would, and keeps what it prints.
public sealed class ProgramProcess : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public ProgramProcess(string dll, Dictionary<string, string> environment, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(Root, dll), .. arguments])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root
        };
        foreach (var key in info.Environment.Keys.Where(k => k.StartsWith("SYTETO_") || k.StartsWith("TLS_") || k == "SELRARA_ID").ToList())
        {
            info.Environment.Remove(key);
        }

        foreach (var (key, value) in environment)
        {
            info.Environment[key] = value;
        }

        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public static async Task<ProgramProcess> StartAgent(Dictionary<string, string> environment)
    {
        var agent = new ProgramProcess("src/bin/Debug/net10.0/Syteto.AgentController.dll", environment);
        await agent.WaitFor("Application started");
        return agent;
    }

    public static async Task<ProgramProcess> StartCloud(int days = 30)
    {
        var cloud = new ProgramProcess("stubs/Cloud/bin/Debug/net10.0/Cloud.dll", new(), "7443", CloudCertificate, days.ToString());
        await cloud.WaitFor("Cloud stand-in listening");
        return cloud;
    }

    public static readonly string CloudCertificate = Path.Combine(Path.GetTempPath(), "agent-controller-tests-cloud.pem");

    public static Dictionary<string, string> CloudEnvironment(params (string Name, string Value)[] settings)
    {
        var environment = new Dictionary<string, string>
        {
            ["SSL_CERT_FILE"] = CloudCertificate,
            ["SYTETO_STACK_DOMAIN"] = "localhost:7443",
            ["SYTETO_TENANT_ID"] = "t1"
        };
        foreach (var (name, value) in settings)
        {
            environment[name] = value;
        }

        return environment;
    }

    public static Task<HttpResponseMessage> PostToken(bool withHeader)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost:5000/api/token");
        if (withHeader)
        {
            request.Headers.Add("X-Syteto-AgentProxy", "proxy-1");
        }

        return Http.SendAsync(request);
    }

    public static async Task<JsonElement> Health(string scheme = "http", int port = 5000) =>
        JsonDocument.Parse(await Http.GetStringAsync($"{scheme}://localhost:{port}/health")).RootElement;

    public async Task WaitFor(string text, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10 && !Output.Contains(text); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(Output.Contains(text), $"'{text}' not seen in:\n{Output}");
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }

    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "src", "Syteto.AgentController.csproj")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
