/*
 * Handles start-up. --uninstall is checked first, then any headless command through Cli, and both
 * return before the mutex exists, so they run even while a windowed copy is open. Otherwise a
 * named mutex decides whether this process starts the WinUI app or asks the running copy, through
 * a named event, to show its window. A failed CLI command exits with 1; every other path exits
 * with 0.
 */
using Obronix.Insider.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Obronix.Insider;

/// <summary>Точка входа приложения. Повторный запуск поднимает окно уже
/// работающего экземпляра (один экземпляр через мьютекс). Аргументы --status / --enable /
/// --disable / --channel ID / --leave делают дело без окна; --uninstall выключает
/// прокси-режим и снимает автозапуск.</summary>
public static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex and the event to the current Windows session.
    /// </summary>
    internal const string MutexName = "Local\\Obronix.Insider.Single";
    internal const string ShowEventName = "Local\\Obronix.Insider.Show";
    private static Mutex? _mutex;

    [STAThread]
    private static int Main(string[] args)
    {
        // Makes legacy code-page encodings available to Encoding.GetEncoding, which .NET does not
        // provide by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        if (HasArg(args, "--uninstall"))
        {
            var settings = Settings.Load();
            // Disable runs only when the current proxy mode reads as enabled.
            if (ProxyMode.Read().Enabled)
                Log.Info("удаление: " + ProxyMode.Disable(settings).Message);
            AutoStart.Remove();
            return 0;
        }
        var cli = Cli(args);
        if (cli >= 0) return cli;

        // The mutex is requested as initially owned; first is true only when this call created it.
        _mutex = new Mutex(true, MutexName, out var first);
        Log.Info($"main: pid {Environment.ProcessId}, первая копия {first}, аргументы [{string.Join(' ', args)}]");
        if (!first)
        {
            // уже работает: с --background тихо выходим, иначе поднимаем окно
            // работающего экземпляра через общий сигнал.
            if (!HasArg(args, "--background"))
            {
                // If the event does not exist, OpenExisting throws; the exception is ignored and
                // the process still exits with 0.
                try
                {
                    using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                    ev.Set();
                }
                catch
                {
                }
            }
            return 0;
        }
        WinRT.ComWrappersSupport.InitializeComWrappers(null);
        Log.Info("main: Application.Start");
        Application.Start(p =>
        {
            // Installs a dispatcher-backed synchronization context so that awaits on the UI thread
            // resume there.
            DispatcherQueueSynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(args);
        });
        // Keeps the mutex referenced until Application.Start returns, so ownership lasts for the
        // app's whole run.
        GC.KeepAlive(_mutex);
        return 0;
    }

    /// <summary>Автоматизация без окна: --status / --enable / --disable / --channel ID /
    /// --leave. Возвращает код завершения; -1 – запуск без CLI-команды.</summary>
    private static int Cli(string[] args)
    {
        // Only the first matching argument counts. For example, "--disable --enable" runs only
        // --disable.
        var cmd = Array.Find(args, a => a is
            "--status" or "--enable" or "--disable" or "--channel" or "--leave");
        if (cmd is null) return -1;
        var s = Settings.Load();
        var ok = true;
        string detail;
        switch (cmd)
        {
            case "--enable":
                (ok, detail) = ProxyMode.Enable(s);
                break;
            case "--disable":
                (ok, detail) = ProxyMode.Disable(s);
                break;
            case "--leave":
                (ok, _, detail) = InsiderChannel.Leave(s);
                break;
            case "--channel":
            {
                // Takes the argument that follows --channel. If --channel is last, id is empty,
                // and the lookup compares ids case-insensitively.
                var id = Array.IndexOf(args, "--channel") + 1 < args.Length
                    ? args[Array.IndexOf(args, "--channel") + 1] : "";
                var ch = InsiderChannel.All
                    .FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (ch is null) { ok = false; detail = "неизвестный канал: " + id; break; }
                (ok, var reboot, var d) = InsiderChannel.Enroll(ch, s);
                detail = d + (reboot ? " [нужна перезагрузка]" : "");
                break;
            }
            // Only --status reaches this branch; it changes nothing and just reports state.
            default:
                detail = "состояние";
                break;
        }
        // State is read after the command runs, so the log shows the result.
        var proxy = ProxyMode.Read();
        var channel = InsiderChannel.Read();
        Log.Info($"CLI {cmd}: {(ok ? "OK" : "СБОЙ")} – {detail} | режим {proxy.Kind} ({proxy.AutoconfigUrl ?? "-"}) "
            + $"| {InsiderChannel.Describe(channel)}, сборка {channel.Build}");
        return ok ? 0 : 1;
    }

    internal static bool HasArg(string[] args, string name)
        => Array.Exists(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
}
