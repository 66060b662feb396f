using System.Diagnostics;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syteto.AgentController.Tests;

// Runs a built program of this repository as a user would, keeping what it prints.
public sealed class ProgramProcess : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Storage = Path.Combine(Root, "src/bin/Debug/net10.0/storage.json");
    public static readonly string CloudPem = Path.Combine(Path.GetTempPath(), "cloud-stand-in.pem");
    public static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    private readonly Process _process;
    private string _output = string.Empty;

    private ProgramProcess(string dll, string[] settings, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(Root, dll), .. arguments]) { RedirectStandardOutput = true, WorkingDirectory = Root };
        foreach (var setting in settings)
        {
            info.Environment[setting.Split('=')[0]] = setting.Split('=', 2)[1];
        }

        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (this) _output += e.Data + "\n"; };
        _process.BeginOutputReadLine();
    }

    public string Output
    {
        get { lock (this) return _output; }
    }

    public static Task<ProgramProcess> Agent(params string[] settings) =>
        Started(new("src/bin/Debug/net10.0/Syteto.AgentController.dll", settings), "Application started");

    public static Task<ProgramProcess> CloudAgent(params string[] settings) =>
        Agent([$"SSL_CERT_FILE={CloudPem}", "SYTETO_STACK_DOMAIN=localhost:7443", "SYTETO_TENANT_ID=t1", .. settings]);

    public static Task<ProgramProcess> Cloud(int days = 30) =>
        Started(new("stubs/Cloud/bin/Debug/net10.0/Cloud.dll", [], "7443", CloudPem, $"{days}"), "Cloud stand-in listening");

    private static async Task<ProgramProcess> Started(ProgramProcess process, string text)
    {
        await process.WaitFor(text);
        return process;
    }

    public static Task<HttpResponseMessage> PostToken(bool withHeader = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost:5000/api/token");
        if (withHeader)
        {
            request.Headers.Add("X-Syteto-AgentProxy", "proxy-1");
        }

        return Http.SendAsync(request);
    }

    public static async Task<JsonElement> Health() => JsonDocument.Parse(await Http.GetStringAsync("http://localhost:5000/health")).RootElement;

    public static async Task<bool> Registered() => (await Health()).GetProperty("registered").GetBoolean();

    public static async Task AssertAnswer(Task<HttpResponseMessage> request, int status, string body)
    {
        var response = await request;
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(body, await response.Content.ReadAsStringAsync());
    }

    public static async Task Until(Func<Task<bool>> condition, Func<string> failure)
    {
        for (var i = 0; i < 300 && !await condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(await condition(), failure());
    }

    public Task WaitFor(string text) => Until(() => Task.FromResult(Output.Contains(text)), () => $"'{text}' not in:\n{Output}");

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }

    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "src", "Syteto.AgentController.csproj")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
