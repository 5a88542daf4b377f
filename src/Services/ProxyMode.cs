using Microsoft.Win32;

namespace Obronix.Insider.Services;

/// <param name="Kind">что стоит в системном прокси WinHTTP сейчас</param>
/// <param name="AutoconfigUrl">адрес PAC-файла (null – настройка не прописана)</param>
/// <param name="PerUser">true – у WinHTTP пользовательские настройки</param>
/// <param name="Raw">вывод "netsh winhttp show advproxy" как есть</param>
public sealed record ProxyState(ProxyKind Kind, string? AutoconfigUrl, bool PerUser, string Raw)
{
    /// <summary>режим "получение сборок" включён</summary>
    public bool Enabled => Kind == ProxyKind.Ours;
}

/// <summary>
/// Режим "Получение сборок": системный прокси WinHTTP (область машины) переключается на PAC-файл
/// через "netsh winhttp set advproxy" с файлом настроек. Все команды netsh идут через Proc.Run.
/// </summary>
public static class ProxyMode
{
    /// <summary>адрес PAC-файла, к которому приводится "именно наша" настройка</summary>
    public const string PacUrl = "https://ai.portal-ai.example/proxy_free.pac";

    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string PolicyValue = "ProxySettingsPerUser";

    private static string Netsh => Proc.Sys("netsh.exe");

    public static ProxyState Read()
    {
        // The raw netsh output is parsed with regexes. A 20 s timeout bounds a hung netsh.
        var r = Proc.Run(Netsh, "winhttp show advproxy", 20_000).StdOut;
        var autoconfig = System.Text.RegularExpressions.Regex.Match(
            r, "\"AutoconfigUrl\"\\s*:\\s*\"([^\"]*)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string? url = autoconfig.Success ? autoconfig.Groups[1].Value : null;
        // Per-user counts as true unless the output explicitly says false, so a missing field
        // makes the state read as Off.
        var perUser = !System.Text.RegularExpressions.Regex.IsMatch(
            r, "\"PerUserProxySettings\"\\s*:\\s*false", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var autoTrue = System.Text.RegularExpressions.Regex.IsMatch(
            r, "\"AutoConfigIsEnabled\"\\s*:\\s*true", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || !string.IsNullOrEmpty(url);
        var staticTrue = System.Text.RegularExpressions.Regex.IsMatch(
            r, "\"ProxyIsEnabled\"\\s*:\\s*true", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        ProxyKind kind;
        // The order matters: per-user or nothing enabled is Off before any URL is checked. An
        // exact PacUrl match is Ours, and any other URL on the same host is ObronixAi.
        if (perUser || (!autoTrue && !staticTrue)) { kind = ProxyKind.Off; }
        else if (string.Equals(url, PacUrl, StringComparison.OrdinalIgnoreCase)) { kind = ProxyKind.Ours; }
        else if (url is not null && url.Contains("ai.portal-ai.example", StringComparison.OrdinalIgnoreCase)) { kind = ProxyKind.ObronixAi; }
        else { kind = ProxyKind.Other; }
        return new ProxyState(kind, url, perUser, r);
    }

    /// <summary>включить режим; повторный вызов безопасен (уже включено – "ничего не изменилось")</summary>
    public static (bool Ok, string Message) Enable(Settings s)
    {
        var before = Read();
        // Calling this again is a no-op, so netsh is not run and the snapshot is not touched.
        if (before.Kind == ProxyKind.Ours) { return (true, "Уже включено."); }
        if (before.Kind == ProxyKind.ObronixAi)
        {
            return (false, "Центр обновления уже идёт через приложение OBRONIX AI – включать ничего не нужно.");
        }
        // снимок политики делается один раз, до первого включения
        if (!s.PolicySnapshotTaken)
        {
            // The policy value before the first enable is kept in settings. Null means the value
            // did not exist, and Disable relies on that.
            s.PolicyPerUserBefore = ReadPolicy();
            s.PolicySnapshotTaken = true;
            s.Save();
        }
        var r = SetMachine(PacUrl);
        // Success is judged by re-reading the state, not by the netsh exit code.
        var after = Read();
        Log.Info($"включение: код netsh {r.Code}, теперь {after.Kind} ({after.AutoconfigUrl})");
        return after.Kind == ProxyKind.Ours
            ? (true, "Получение сборок включено.")
            : (false, "Windows не приняла настройку: " + Short(r.Text));
    }

    /// <summary>выключить режим; чужую настройку прокси не трогаем</summary>
    public static (bool Ok, string Message) Disable(Settings s)
    {
        var cur = Read();
        // Only Off or Ours may be cleared, so a foreign proxy setting is never overwritten.
        if (cur.Kind is not (ProxyKind.Off or ProxyKind.Ours))
        {
            return (false, "Сейчас в системе стоит чужая настройка прокси – Obronix Insider её не снимает.");
        }
        // An empty AutoconfigUrl clears the machine setting. This also runs when the state is
        // already Off.
        var r = SetMachine("");
        // политику убираем, если снимка нет или до включения её не было
        if (!s.PolicySnapshotTaken || s.PolicyPerUserBefore is null) { RemovePolicy(); }
        var after = Read();
        Log.Info($"выключение: код netsh {r.Code}, теперь {after.Kind}, политика {ReadPolicy()?.ToString() ?? "нет"}");
        if (after.Kind == ProxyKind.Off)
        {
            // The snapshot is reset only once Off is confirmed, so a failed disable keeps it for
            // the next try.
            s.PolicySnapshotTaken = false; s.PolicyPerUserBefore = null; s.Save();
            return (true, "Получение сборок выключено.");
        }
        return (false, "Не удалось снять настройку: " + Short(r.Text));
    }

    /// <summary>
    /// Наследие 1.x: ключ "AutoConfigURL" в HKCU с адресом http://127.0.0.1:19824–19834/proxy.pac. Если этот порт
    /// никто не слушает – обнулить пользовательскую настройку WinHTTP и, если режим был включён, выставить его заново.
    /// </summary>
    public static void CleanupStaleLocalPac()
    {
        try
        {
            if (LocalPacV1() is not (var port, var ac)) { return; }
            // If anything still listens on the port, the PAC is considered alive and nothing
            // changes.
            var alive = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Any(e => e.Port == port);
            if (alive) { return; }
            // Read before the user setting is reset, because the reset may change what Read
            // reports.
            var wasEnabled = Read().Enabled;
            // пользовательская настройка WinHTTP обнуляется файлом настроек
            var tempUser = Path.Combine(Path.GetTempPath(), $"obronix-insider-user-{Environment.ProcessId}.json");
            File.WriteAllText(tempUser, "{\"Proxy\":\"\",\"ProxyBypass\":\"\",\"AutoconfigUrl\":\"\",\"AutoDetect\":false}");
            try { Proc.Run(Netsh, $"winhttp set advproxy setting-scope=user settings-file=\"{tempUser}\"", 30_000); }
            finally { try { File.Delete(tempUser); } catch { /* ничего страшного */ } }
            // режим был включён – выставить машинную настройку заново
            if (wasEnabled) { SetMachine(PacUrl); }
            Log.Info($"снят мёртвый локальный PAC 1.x ({ac}), режим {(wasEnabled ? "восстановлен" : "был выключен")}: теперь {Read().Kind}");
        }
        catch (Exception ex) { Log.Error("уборка локального PAC 1.x", ex); }
    }

    /// <summary>локальный PAC 1.x в "AutoConfigURL" из HKCU: порт и адрес; null – там не он</summary>
    internal static (int Port, string Url)? LocalPacV1()
    {
        string? ac;
        using (var k = Registry.CurrentUser.OpenSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
        {
            ac = k?.GetValue("AutoConfigURL") as string;
        }
        var m = System.Text.RegularExpressions.Regex.Match(
            ac ?? "", @"^http://127\.0\.0\.1:(\d+)/proxy\.pac$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) { return null; }
        var port = int.Parse(m.Groups[1].Value);
        // чужой ключ (другая программа) трогать нельзя: адрес должен попадать в диапазон 1.x
        if (port is < 19824 or > 19834) { return null; }
        return (port, ac!);
    }

    private static ProcResult SetMachine(string pacUrl)
    {
        // pacUrl is inserted into the JSON unescaped. The callers pass only PacUrl or an empty
        // string.
        var json = $"{{\"Proxy\":\"\",\"ProxyBypass\":\"\",\"AutoconfigUrl\":\"{pacUrl}\",\"AutoDetect\":false}}";
        var temp = Path.Combine(Path.GetTempPath(), $"obronix-insider-{Environment.ProcessId}.json");
        File.WriteAllText(temp, json);
        try { return Proc.Run(Netsh, $"winhttp set advproxy setting-scope=machine settings-file=\"{temp}\"", 30_000); }
        finally { try { File.Delete(temp); } catch { /* ничего страшного */ } }
    }

    private static int? ReadPolicy()
    {
        using var k = Registry.LocalMachine.OpenSubKey(PolicyKey);
        // Only a DWORD value counts. A missing key or any other type gives null.
        return k?.GetValue(PolicyValue) is int v ? v : null;
    }

    /// <summary>убрать ключ политики, если он 0 (любое другое значение – не трогаем)</summary>
    private static void RemovePolicy()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(PolicyKey, true);
            // Only the value 0 is removed. Any other value is left for whoever set it.
            if (k?.GetValue(PolicyValue) is int v && v == 0) { k.DeleteValue(PolicyValue, throwOnMissingValue: false); }
        }
        catch (Exception ex) { Log.Error("политика ProxySettingsPerUser не снята", ex); }
    }

    /// <summary>
    /// Messages are capped at 300 characters plus "…", so a 1000-character netsh output shows its
    /// first 300.
    /// </summary>
    private static string Short(string s) => s.Length > 300 ? s[..300] + "…" : s;
}
