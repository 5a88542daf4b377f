using System.Text;

namespace Obronix.Insider.Services;

/// <summary>
/// Журнал: %LOCALAPPDATA%\Obronix Insider\obronix-insider.log, строка на запись. Пишут и окно, и
/// копия программы из командной строки; запись в журнал никогда не бросает исключений.
/// </summary>
public static class Log
{
    public static string FilePath => Path.Combine(Settings.Dir, "obronix-insider.log");

    private static readonly object WriteLock = new();

    public static void Info(string message) => Write("INFO ", message, null);

    public static void Error(string message, Exception? ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {level} {message}"
                + (ex != null ? " | " + ex.ToString().ReplaceLineEndings(" | ") : "") + Environment.NewLine;
            var bytes = Encoding.UTF8.GetBytes(line);
            lock (WriteLock)
            {
                Directory.CreateDirectory(Settings.Dir);
                // Another copy of the program may hold the file for a moment: the open is exclusive
                // for writing and is tried again a few times.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        using var f = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                        f.Write(bytes);
                        return;
                    }
                    catch (IOException) when (attempt < 20) { Thread.Sleep(25); }
                }
            }
        }
        catch
        {
            // журнал не должен ронять программу
        }
    }
}
