/*
 * Checks for a newer app version, downloads its installer and launches it on request. Check pulls
 * a signed manifest from each base address in turn and Parse verifies its ECDSA signature before
 * trusting any field. It then filters by version and rollout share, and Download fetches the
 * installer and checks its size and sha256. Available, ReadyFile and State are shared static
 * state: Check and Download write them and raise Changed, and Install reads them. Start sets up
 * the periodic Check, and Install works only after Ready has set ReadyFile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Obronix.Insider.Services;

/// <summary>
/// Обновление приложения. Файл версии подписан (ECDSA P-256): фоновая проверка, тихая загрузка установщика с проверкой sha256, уведомление тостом, установка по команде пользователя.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo that Parse imports to verify manifest signatures.
    /// </summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+1rgTdzE5/Tp8HUmZS+vA52BgJdvVorI4FaGZJqDCmz6ml36+8fMfJyOamhfJF3N/brwZ43R8Uk34xawtvftUQ==";
    private const string ManifestName = "obronix-insider-update.json";
    /// <summary>
    /// Tried in this order; the first base that yields a valid signed manifest wins.
    /// </summary>
    private static readonly string[] Bases =
        ["https://updates.example/public/insider/", "https://raw.githubusercontent.com/example-org/insider/main/docs/"];

    /// <summary>
    /// Keeps a configured manifest name to 1–64 letters, digits, dots, underscores or hyphens, so
    /// it cannot add path segments or a query to the URL.
    /// </summary>
    private static readonly Regex NameRe = new(@"^[0-9A-Za-z._-]{1,64}$");
    // Ссылки на установщик – только с известных хостов. Остальная защита – ECDSA-подпись файла версии и sha256 самой установки.
    private static readonly Regex InstallerUrlRe = new(@"^https?://([a-z0-9-]+\.)*(updates\.example|raw\.githubusercontent\.com)/", RegexOptions.IgnoreCase);
    /// <summary>
    /// One shared client; the 5-minute timeout covers installer downloads, while manifest requests
    /// are cut to 15 seconds by their own token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Доступное обновление (null – свежее нет).</summary>
    public static UpdateInfo? Available { get; private set; }
    /// <summary>Путь к скачанному и проверенному установщику.</summary>
    public static string? ReadyFile { get; private set; }
    /// <summary>
    /// Status text for the UI, replaced at each step of the check and download.
    /// </summary>
    public static string State { get; private set; } = "готово";
    /// <summary>
    /// Raised synchronously on whichever thread runs Check, which may be a timer pool thread.
    /// </summary>
    public static event Action? Changed;

    private static string Dir => Path.Combine(Path.GetTempPath(), "obronix-insider-update");

    /// <summary>Версия этой установки.</summary>
    public static Version Current => Version.TryParse(AppInfo.Version, out var v) ? v : new Version(0, 0);
    /// <summary>
    /// 1 while a Check is running, 0 otherwise.
    /// </summary>
    private static int _busy;
    private static System.Threading.Timer? _timer;

    public static void Start()
    {
        // ??= keeps repeated Start calls from creating a second timer; the first check comes after
        // 30 seconds, then every 6 hours.
        _timer ??= new System.Threading.Timer(_ => _ = Check("по расписанию"), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromHours(6));
    }

    private static string Manifest
    {
        get { var m = App.Current.Settings.UpdateManifest; return m != null && NameRe.IsMatch(m) ? m : ManifestName; }
    }

    /// <summary>Обёртка {payload, sig}: JSON-полезная нагрузка + ECDSA P-256 SHA256 по её байтам.</summary>
    public static UpdateInfo? Parse(string envelope)
    {
        // Returns null if the text is not an object or lacks string payload and sig; bad base64
        // throws instead, and Check logs that and moves on to the next base.
        if (JsonNode.Parse(envelope) is not JsonObject env
            || Str(env, "payload") is not { } payload || Str(env, "sig") is not { } sig) return null;
        var sigBytes = Convert.FromBase64String(sig);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signature covers the decoded payload bytes, and the payload JSON is read only after
        // it verifies.
        if (!ecdsa.VerifyData(Convert.FromBase64String(payload), sigBytes, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
        { Log.Info("обновление: подпись файла версии неверна – игнорирую"); return null; }
        if (JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))) is not JsonObject o
            || Num(o, "v") != 1) return null;
        if (!Version.TryParse(Str(o, "version"), out var ver)
            || Str(o, "url") is not { } url || !InstallerUrlRe.IsMatch(url)) return null;
        // An unusable mirror is dropped rather than failing the whole manifest.
        var mirror = Str(o, "mirror") is { } m && InstallerUrlRe.IsMatch(m) ? m : null;
        var sha = (Str(o, "sha256") ?? "").ToLowerInvariant();
        // After lowercasing, the hash must be exactly 64 hex digits, and size must be positive.
        if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$") || Num(o, "size") is not { } size || size <= 0) return null;
        // A missing percent means 100; 150 becomes 100, -5 becomes 0, and 37.9 truncates to 37.
        return new UpdateInfo(ver, url, mirror, (long)size, sha,
            (int)Math.Clamp(Num(o, "percent") ?? 100, 0, 100), Str(o, "notes") ?? "");
    }

    /// <summary>
    /// Null when the key is missing or holds another JSON type.
    /// </summary>
    private static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static double? Num(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>Раздача по доле, стабильная на машине: по SHA256 от MachineGuid.</summary>
    private static bool InRollout(int percent)
    {
        // At 100% every machine is included without reading the registry.
        if (percent >= 100) return true;
        string guid = "";
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        var h = SHA256.HashData(Encoding.UTF8.GetBytes("obronix-insider:" + guid));
        // The first two hash bytes give 0–65535, and mod 100 gives a bucket 0–99; with percent 30,
        // buckets 0–29 are in, so the same machine always gets the same answer.
        return (h[0] << 8 | h[1]) % 100 < percent;
    }

    public static async Task Check(string reason)
    {
        // A concurrent caller returns at once instead of waiting; finally resets the flag.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return; // таймер и кнопка могут зайти вместе
        try
        {
            UpdateInfo? info = null;
            foreach (var b in Bases)
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    // Ру-раздача кэширует манифест; ?t= с шагом 10 мин обходит кэш.
                    var url = b + Manifest + (b.Contains(".ru/") ? "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 600 : "");
                    info = Parse(await Http.GetStringAsync(url, cts.Token));
                    if (info != null) break;
                }
                catch (Exception e) { Log.Info($"обновление ({reason}): {b} недоступен: {e.Message}"); }
            }
            if (info == null) return;            // ни одно зеркало не дало манифест – попробуем позже
            // Not newer than this install: any earlier offer is withdrawn and the UI notified.
            if (info.Version <= Current)
            {
                if (Available != null) { Available = null; Changed?.Invoke(); }
                return;
            }
            if (!InRollout(info.Percent))
            {
                Log.Info($"обновление: {info.Version} есть, но эта установка не в доле раздачи ({info.Percent} %)");
                return;
            }
            // A different version drops the old ReadyFile so an earlier installer is never offered
            // for it.
            var isNew = Available?.Version != info.Version;
            Available = info;
            if (isNew) { Log.Info($"обновление ({reason}): доступна версия {info.Version}"); ReadyFile = null; State = "скачиваю"; Changed?.Invoke(); }
            // A later check of the same version downloads only if the previous attempt did not
            // finish.
            if (ReadyFile == null) await Download(info);
        }
        catch (Exception e) { Log.Error("обновление: проверка", e); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Докачивает установщик: есть уже скачанный и сошедшийся по размеру и sha256 – пропускает.</summary>
    private static async Task Download(UpdateInfo info)
    {
        Directory.CreateDirectory(Dir);
        // The name depends only on the version, so after a restart an already verified file is
        // reused.
        var file = Path.Combine(Dir, $"Obronix_Insider_Setup_{info.Version}.exe");
        if (File.Exists(file) && await Verify(file, info)) { Ready(file, info); return; }
        foreach (var url in new[] { info.Url, info.Mirror })
        {
            if (url == null) continue;
            // Data goes to .part and is renamed only after verification, so the final name only
            // ever holds a checked file.
            var tmp = file + ".part";
            try
            {
                // Headers-first reading streams the body to disk instead of buffering it in
                // memory.
                using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var src = await resp.Content.ReadAsStreamAsync();
                    await using var dst = File.Create(tmp);
                    await src.CopyToAsync(dst);
                }
                if (!await Verify(tmp, info))
                {
                    Log.Info($"обновление: файл с {url} не совпал по размеру или sha256 – отбрасываю");
                    File.Delete(tmp);
                    continue;
                }
                File.Move(tmp, file, true);
                Ready(file, info);
                return;
            }
            catch (Exception e)
            {
                Log.Info($"обновление: не скачалось с {url}: {e.Message}");
                try { File.Delete(tmp); } catch { }
            }
        }
        // ReadyFile stays null, so the next Check for the same version calls Download again.
        State = "не скачалось – повторю позже";
        Changed?.Invoke();
    }

    /// <summary>Отмечает установщик готовым; тост показывается один раз на версию.</summary>
    private static void Ready(string file, UpdateInfo info)
    {
        ReadyFile = file;
        State = "готово к установке";
        Log.Info($"обновление: {info.Version} скачано и проверено");
        Changed?.Invoke();
        var s = App.Current.Settings;
        // UpdateToasted is saved in settings, so each version gets one toast even across restarts.
        if (s.UpdateToasted != info.Version.ToString())
        {
            s.UpdateToasted = info.Version.ToString();
            s.Save();
            Toast.ShowInfo("Obronix Insider", $"Доступна версия {info.Version}. Откройте Obronix Insider и нажмите «Обновить».");
        }
    }

    private static async Task<bool> Verify(string file, UpdateInfo info)
    {
        var fi = new FileInfo(file);
        // The cheap size check comes first, so a wrong-sized file is never hashed.
        if (!fi.Exists || fi.Length != info.Size) return false;
        await using var s = File.OpenRead(file);
        // ToHexString gives uppercase, so it is lowercased to match the hash normalised in Parse.
        return Convert.ToHexString(await SHA256.HashDataAsync(s)).ToLowerInvariant() == info.Sha256;
    }

    /// <summary>Повторно проверяет скачанный установщик и запускает его в тихом режиме с перезапуском приложения.</summary>
    public static async Task<(bool ok, string msg)> Install()
    {
        // Read once into locals so a Check running at the same time cannot swap them mid-install.
        var info = Available;
        var file = ReadyFile;
        if (info == null || file == null) return (false, "Обновление ещё не скачано.");
        // The file in the temp folder is hashed again just before launch; on mismatch ReadyFile is
        // cleared so the next Check downloads again.
        if (!await Verify(file, info)) { ReadyFile = null; return (false, "Скачанный файл повреждён – скачаю заново."); }
        Log.Info($"обновление: устанавливаю {info.Version}");
        try
        {
            // Started without waiting; success only means the process launched.
            Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /relaunch=1") { UseShellExecute = false });
        }
        catch (Exception e) { Log.Error("обновление: установщик не запустился", e); return (false, "Установщик не запустился: " + e.Message); }
        return (true, $"Устанавливаю версию {info.Version} – Obronix Insider перезапустится сам.");
    }

    /// <summary>Удаляет ранее скачанные установщики.</summary>
    public static void CleanupOld()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // A file that cannot be deleted, such as a locked one, is skipped and the rest are
            // still removed.
            foreach (var f in Directory.GetFiles(Dir)) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
}
