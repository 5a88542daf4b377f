using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obronix.Insider.Services;

/// <summary>
/// Канал Windows Insider без учётной записи: запись в реестре, которую читает Центр обновления
/// (WindowsSelfHost), обязательные диагностические данные и подпись инсайдерских сборок (bcdedit).
/// </summary>
public static class InsiderChannel
{
    private const string Hklm = @"HKEY_LOCAL_MACHINE\";
    private const string ApplicabilityKey = @"SOFTWARE\Microsoft\WindowsSelfHost\Applicability";
    private const string SelectionKey = @"SOFTWARE\Microsoft\WindowsSelfHost\UI\Selection";
    private const string DataCollectionKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection";
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private static string Bcdedit => Proc.Sys("bcdedit.exe");

    /// <summary>каналы в порядке показа; Id – то, что принимает --channel</summary>
    public static IReadOnlyList<ChannelInfo> All { get; } =
    [
        new("canary", "Canary", "CanaryChannel", Future: true, ServerAllowed: true),
        new("dev", "Dev", "Dev", Future: true, ServerAllowed: false),
        new("beta", "Beta", "Beta", Future: false, ServerAllowed: false),
        new("releasepreview", "Release Preview", "ReleasePreview", Future: false, ServerAllowed: false),
    ];

    /// <summary>Windows Server</summary>
    public static bool IsServer =>
        (Registry.GetValue(Hklm + CurrentVersionKey, "InstallationType", null) as string)?
            .StartsWith("Server", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>подсказка после названия канала в списке</summary>
    public static string Target(ChannelInfo c) =>
        c.Future ? "сборки будущей версии Windows" : "обновления установленной версии Windows";

    /// <summary>"да" в выводе bcdedit: он пишет его на языке системы</summary>
    private static readonly HashSet<string> Yes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Yes", "Да", "Так", "Ja", "Oui", "Sí", "Si", "Sim", "Tak", "Evet", "Ano", "Áno", "Igen", "Kyllä",
        "Ναι", "Jah", "Taip", "Jā", "Da", "是", "はい", "예", "Có", "ใช่", "כן", "نعم",
    };

    public static ChannelState Read()
    {
        var branch = Registry.GetValue(Hklm + ApplicabilityKey, "BranchName", null) as string;
        var current = All.FirstOrDefault(c => string.Equals(c.Branch, branch, StringComparison.OrdinalIgnoreCase));
        var telemetry = Registry.GetValue(Hklm + DataCollectionKey, "AllowTelemetry", null) is 3;
        int.TryParse(Registry.GetValue(Hklm + CurrentVersionKey, "CurrentBuildNumber", null) as string, out var build);
        var bcd = Regex.Match(Proc.Run(Bcdedit, "/enum {current}", 20_000).StdOut,
            @"^\s*flightsigning\s+(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return new ChannelState(current, bcd.Success && Yes.Contains(bcd.Groups[1].Value), telemetry,
            current == null && !string.IsNullOrEmpty(branch) ? branch : null, build, IsServer);
    }

    /// <summary>записать компьютер в канал; Reboot – подпись сборок включена и ждёт перезагрузки</summary>
    public static (bool Ok, bool Reboot, string Message) Enroll(ChannelInfo c, Settings s)
    {
        var before = Read();
        try
        {
            // снимок AllowTelemetry делается один раз, до первой записи в канал
            if (!s.TelemetrySnapshotTaken)
            {
                s.TelemetryBefore = Registry.GetValue(Hklm + DataCollectionKey, "AllowTelemetry", null) as int?;
                s.TelemetrySnapshotTaken = true;
                s.Save();
            }
            foreach (var (key, name, value) in Enrollment(c.Branch))
            {
                using var k = Registry.LocalMachine.CreateSubKey(key, true);
                k.SetValue(name, value);
            }
            // Insider builds are offered only with optional diagnostic data.
            using (var k = Registry.LocalMachine.CreateSubKey(DataCollectionKey, true))
            {
                k.SetValue("AllowTelemetry", 3, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex)
        {
            Log.Error("запись в канал " + c.Id, ex);
            return (false, false, "Windows не дала записать настройку канала: " + ex.Message);
        }
        var r = before.FlightSigning ? null : Proc.Run(Bcdedit, "/set {current} flightsigning yes", 30_000);
        // Success is judged by re-reading the state, as ProxyMode does.
        var after = Read();
        Log.Info($"канал {c.Id}: bcdedit {r?.Code.ToString() ?? "не нужен"}, теперь {Describe(after)}");
        if (after.Current != c || !after.Telemetry || !after.FlightSigning)
        {
            return (false, false, "Windows не приняла настройку канала" + (r != null ? ": " + r.Text : "."));
        }
        return r != null
            ? (true, true, $"Выбран канал {c.Title}. Нужна перезагрузка: подпись инсайдерских сборок включится после неё.")
            : (true, false, $"Выбран канал {c.Title}.");
    }

    /// <summary>вывести компьютер из программы: снять запись канала, вернуть AllowTelemetry, убрать подпись сборок</summary>
    public static (bool Ok, bool Reboot, string Message) Leave(Settings s)
    {
        var before = Read();
        try
        {
            foreach (var (key, name, _) in Enrollment(""))
            {
                using var k = Registry.LocalMachine.OpenSubKey(key, true);
                k?.DeleteValue(name, throwOnMissingValue: false);
            }
            // AllowTelemetry is put back only from a snapshot; without one it was not ours to change.
            if (s.TelemetrySnapshotTaken)
            {
                using var k = Registry.LocalMachine.CreateSubKey(DataCollectionKey, true);
                if (s.TelemetryBefore is int v) { k.SetValue("AllowTelemetry", v, RegistryValueKind.DWord); }
                else { k.DeleteValue("AllowTelemetry", throwOnMissingValue: false); }
            }
        }
        catch (Exception ex)
        {
            Log.Error("выход из канала", ex);
            return (false, false, "Windows не дала снять настройку канала: " + ex.Message);
        }
        var r = Proc.Run(Bcdedit, "/deletevalue {current} flightsigning", 30_000);
        var after = Read();
        Log.Info($"выход из канала: bcdedit {r.Code}, теперь {Describe(after)}");
        if (after.Current != null || after.RawBranch != null || after.FlightSigning)
        {
            return (false, false, "Windows не приняла выход из программы: " + r.Text);
        }
        // The snapshot is reset only once leaving is confirmed, so a failed try keeps it.
        s.TelemetrySnapshotTaken = false; s.TelemetryBefore = null; s.Save();
        return before.FlightSigning
            ? (true, true, "Компьютер выведен из программы предварительной оценки. Нужна перезагрузка, чтобы снять подпись инсайдерских сборок.")
            : (true, false, "Компьютер выведен из программы предварительной оценки.");
    }

    /// <summary>значения, которые Enroll пишет и Leave убирает</summary>
    private static (string Key, string Name, object Value)[] Enrollment(string branch) =>
    [
        (ApplicabilityKey, "BranchName", branch),
        (ApplicabilityKey, "ContentType", "Mainline"),
        (ApplicabilityKey, "Ring", "External"),
        (ApplicabilityKey, "EnablePreviewBuilds", 2),
        (ApplicabilityKey, "IsBuildFlightingEnabled", 1),
        (ApplicabilityKey, "IsConfigSettingsFlightingEnabled", 1),
        (ApplicabilityKey, "IsConfigExpFlightingEnabled", 0),
        (ApplicabilityKey, "TestFlags", 0x20),
        (ApplicabilityKey, "UseSettingsExperience", 0),
        (SelectionKey, "UIBranch", branch),
        (SelectionKey, "UIContentType", "Mainline"),
        (SelectionKey, "UIRing", "External"),
    ];

    /// <summary>канал, подпись сборок и телеметрия одной строкой – для журнала</summary>
    internal static string Describe(ChannelState st) =>
        $"канал {st.Current?.Id ?? st.RawBranch ?? "нет"}, flightsigning {(st.FlightSigning ? "да" : "нет")}, телеметрия {(st.Telemetry ? "да" : "нет")}";
}
