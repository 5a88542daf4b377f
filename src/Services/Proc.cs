using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Obronix.Insider.Services;

/// <summary>
/// Запуск системных программ (netsh, bcdedit, schtasks, shutdown) без окна, с ограничением по времени.
/// </summary>
public static class Proc
{
    /// <summary>путь программы в системной папке Windows</summary>
    public static string Sys(string name) => Path.Combine(Environment.SystemDirectory, name);

    /// <summary>
    /// Запустить и дождаться (не дольше timeoutMs, потом – завершить). Не бросает: программа,
    /// которая не запустилась, даёт код -1 и причину в Text.
    /// </summary>
    public static ProcResult Run(string file, string args, int timeoutMs)
    {
        try
        {
            // Console tools write in the OEM code page of the system language.
            var oem = Oem();
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = oem,
                StandardErrorEncoding = oem,
            };
            using var p = Process.Start(psi)!;
            // Both streams are read at once, so a full pipe cannot block the program.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch { /* уже завершилась */ }
                Log.Info($"{Path.GetFileName(file)} {args}: нет ответа за {timeoutMs / 1000} с – остановлена");
                return new ProcResult(-1, "", $"{Path.GetFileName(file)} не ответила за {timeoutMs / 1000} с");
            }
            p.WaitForExit();
            var output = stdout.Result;
            return new ProcResult(p.ExitCode, output, (output + stderr.Result).Trim());
        }
        catch (Exception ex)
        {
            Log.Error($"не запустилась {file} {args}", ex);
            return new ProcResult(-1, "", $"{Path.GetFileName(file)} не запустилась: {ex.Message}");
        }
    }

    private static Encoding Oem()
    {
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { return Encoding.UTF8; }
    }
}
