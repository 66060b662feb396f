using System.Diagnostics;
using System.Text;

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
