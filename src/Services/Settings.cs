using System.Text.Json;

namespace Obronix.Insider.Services;

/// <summary>
/// Настройки программы: %LOCALAPPDATA%\Obronix Insider\settings.json. Нет файла или он не читается –
/// настройки по умолчанию.
/// </summary>
public sealed class Settings
{
    /// <summary>папка настроек и журнала</summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obronix Insider");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    // Save is called from the UI thread and from NewsWatcher's timer thread.
    private static readonly object SaveLock = new();

    /// <summary>фоновая работа: трей, лента, автозапуск</summary>
    public bool Background { get; set; }
    /// <summary>id последней статьи ленты, о которой уже сказано</summary>
    public string? LastNewsId { get; set; }
    /// <summary>снимок политики ProxySettingsPerUser сделан (до первого включения режима)</summary>
    public bool PolicySnapshotTaken { get; set; }
    /// <summary>значение политики до включения; null – её не было</summary>
    public int? PolicyPerUserBefore { get; set; }
    /// <summary>снимок AllowTelemetry сделан (до первой записи в канал)</summary>
    public bool TelemetrySnapshotTaken { get; set; }
    /// <summary>AllowTelemetry до записи в канал; null – значения не было</summary>
    public int? TelemetryBefore { get; set; }
    /// <summary>режим 1.x уже перенесён (проверяется один раз)</summary>
    public bool ModeFromV1Checked { get; set; }
    /// <summary>имя файла версии вместо встроенного; null – встроенное</summary>
    public string? UpdateManifest { get; set; }
    /// <summary>версия, о которой уже показано уведомление</summary>
    public string? UpdateToasted { get; set; }

    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize(File.ReadAllText(FilePath), SettingsJson.Default.Settings) ?? new Settings(); }
        catch (FileNotFoundException) { return new Settings(); }
        catch (DirectoryNotFoundException) { return new Settings(); }
        catch (Exception ex)
        {
            Log.Error("настройки не прочитаны – беру по умолчанию", ex);
            return new Settings();
        }
    }

    public void Save()
    {
        lock (SaveLock)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Written to a temporary file first, so a crash mid-write leaves the old file whole.
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(this, SettingsJson.Default.Settings));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception ex) { Log.Error("настройки не сохранены", ex); }
        }
    }
}
