/*
 * Checks that Proc.Run reports a program that cannot start, or does not finish in time, with code
 * -1 instead of an exception. Also checks that Settings round-trips a nullable policy value and
 * falls back to defaults when the file is missing or corrupt. Each test runs inside a Stubs scope.
 */
using Obronix.Insider.Services;

namespace Obronix.Insider.Tests;

public sealed class ServicesTests
{
    [Fact]
    public void Proc_reports_a_program_that_cannot_start_or_hangs_instead_of_throwing()
    {
        using var stubs = new Stubs();
        var missing = Proc.Run(Proc.Sys("no-such-program.exe"), "", 5_000);
        Assert.Equal(-1, missing.Code);
        Assert.Contains("не запустилась", missing.Text);

        var started = DateTime.UtcNow;
        // The 300 ms limit against a 30 s sleep shows Run stops waiting. The 10 s bound leaves
        // slack for slow machines.
        Assert.Equal(-1, Proc.Run("sleep", "30", 300).Code);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Settings_keep_an_absent_policy_apart_from_zero_and_fall_back_to_defaults()
    {
        using var stubs = new Stubs();
        Assert.False(Settings.Load().PolicySnapshotTaken);

        // Saving 0 and then null shows the two stay distinct: null means nothing was recorded,
        // while 0 is a real value.
        new Settings { PolicySnapshotTaken = true, PolicyPerUserBefore = 0 }.Save();
        Assert.Equal(0, Settings.Load().PolicyPerUserBefore);
        new Settings { PolicySnapshotTaken = true, PolicyPerUserBefore = null }.Save();
        var loaded = Settings.Load();
        Assert.True(loaded.PolicySnapshotTaken);
        Assert.Null(loaded.PolicyPerUserBefore);

        // Corrupt JSON makes Load return defaults instead of throwing.
        File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), "{ not json");
        Assert.False(Settings.Load().PolicySnapshotTaken);
    }
}
