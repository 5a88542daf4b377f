// Tests share PATH and other environment variables: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Obronix.Insider.Tests;

/// <summary>
/// Puts stubs/ first on PATH (Proc.Sys gives bare names on Linux), and gives each test its own netsh
/// state file and settings folder.
/// </summary>
public sealed class Stubs : IDisposable
{
    public string Temp { get; } = Directory.CreateTempSubdirectory("obronix-test-").FullName;

    public Stubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) { dir = dir.Parent!; }
        var stubs = Path.Combine(dir.FullName, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + ":")) { Environment.SetEnvironmentVariable("PATH", stubs + ":" + path); }
        Environment.SetEnvironmentVariable("NETSH_STUB_STATE", Path.Combine(Temp, "netsh.json"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp);
    }

    public void Dispose() => Directory.Delete(Temp, recursive: true);
}
