using Microsoft.Win32;

namespace Obronix.Insider.Services;

/// <summary>Переход с 1.x: автозапуск из ключа Run и включённый режим.</summary>
public static class Migration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Obronix Insider";

    /// <summary>1.x запускалась из ключа Run – теперь её запускает задание планировщика</summary>
    public static void CleanupOldAutostart()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (k?.GetValue(RunValue) == null) { return; }
            k.DeleteValue(RunValue, throwOnMissingValue: false);
            Log.Info("миграция: снят автозапуск 1.x из ключа Run");
        }
        catch (Exception ex) { Log.Error("миграция: автозапуск 1.x не снят", ex); }
    }

    /// <summary>
    /// Однажды: при 1.x режим был включён (AutoConfigURL в HKCU указывал на её локальный PAC), а
    /// сейчас выключен – включить. Мёртвую настройку 1.x затем снимает ProxyMode.CleanupStaleLocalPac.
    /// </summary>
    public static void RestoreModeFromV1(Settings s)
    {
        if (s.ModeFromV1Checked) { return; }
        s.ModeFromV1Checked = true;
        s.Save();
        try
        {
            if (ProxyMode.LocalPacV1() is not (var port, _) || ProxyMode.Read().Enabled) { return; }
            var (ok, message) = ProxyMode.Enable(s);
            Log.Info($"миграция: режим 1.x (порт {port}) перенесён: {(ok ? "OK" : "СБОЙ")} – {message}");
        }
        catch (Exception ex) { Log.Error("миграция: режим 1.x не перенесён", ex); }
    }
}
