/*
 * Tests ProxyMode's classifying and toggling of the WinHTTP advanced proxy setting by writing real
 * settings through netsh. Each test holds its own Stubs instance, and Dispose disposes it after
 * the test. The settings file is placed in its Temp folder.
 */
using Obronix.Insider.Services;

namespace Obronix.Insider.Tests;

public sealed class ProxyModeTests : IDisposable
{
    private readonly Stubs _stubs = new();

    public void Dispose() => _stubs.Dispose();

    /// <summary>sets the WinHTTP setting through netsh, the way ProxyMode hands it a settings file</summary>
    private void Set(string scope, string proxy, string pac)
    {
        var file = Path.Combine(_stubs.Temp, "set.json");
        // ProxyBypass is empty and AutoDetect is false, so only Proxy and AutoconfigUrl differ
        // between cases.
        File.WriteAllText(file, $"{{\"Proxy\":\"{proxy}\",\"ProxyBypass\":\"\",\"AutoconfigUrl\":\"{pac}\",\"AutoDetect\":false}}");
        // A nonzero netsh exit code fails the test here, before ProxyMode is consulted.
        Assert.Equal(0, Proc.Run(Proc.Sys("netsh.exe"), $"winhttp set advproxy setting-scope={scope} settings-file=\"{file}\"", 10_000).Code);
    }

    /// <summary>
    /// A PAC set only at user scope still reads as Off. An empty machine setting is Off and
    /// ProxyMode.PacUrl is Ours. A different PAC on that portal host gets its own kind, and an
    /// unrelated PAC or a fixed proxy is Other.
    /// </summary>
    [Theory]
    [InlineData("user", "", ProxyMode.PacUrl, ProxyKind.Off)]
    [InlineData("machine", "", "", ProxyKind.Off)]
    [InlineData("machine", "", ProxyMode.PacUrl, ProxyKind.Ours)]
    [InlineData("machine", "", "https://ai.portal-ai.example/other.pac", ProxyKind.ObronixAi)]
    [InlineData("machine", "", "https://pac.corp.example/proxy.pac", ProxyKind.Other)]
    [InlineData("machine", "proxy.corp.example:8080", "", ProxyKind.Other)]
    public void Read_classifies_the_setting(string scope, string proxy, string pac, ProxyKind kind)
    {
        Set(scope, proxy, pac);
        Assert.Equal(kind, ProxyMode.Read().Kind);
    }

    [Fact]
    public void Enable_turns_the_mode_on_and_a_second_call_changes_nothing()
    {
        // The policy snapshot is already taken, so Enable does not reach the registry.
        var s = new Settings { PolicySnapshotTaken = true };
        // Enable returns an (Ok, message) pair. The second call reports it is already on and still
        // has Ok true.
        Assert.Equal((true, "Получение сборок включено."), ProxyMode.Enable(s));
        Assert.True(ProxyMode.Read().Enabled);
        Assert.Equal((true, "Уже включено."), ProxyMode.Enable(s));
    }

    [Fact]
    public void Foreign_settings_are_left_alone()
    {
        var s = new Settings { PolicySnapshotTaken = true };
        Set("machine", "", "https://ai.portal-ai.example/other.pac");
        // When the setting belongs to another PAC, Enable and Disable both refuse and the setting
        // is left as it was.
        Assert.False(ProxyMode.Enable(s).Ok);
        Assert.False(ProxyMode.Disable(s).Ok);
        Assert.Equal(ProxyKind.ObronixAi, ProxyMode.Read().Kind);
    }
}
