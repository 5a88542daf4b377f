using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Obronix.Insider.Services;
using Microsoft.UI.Xaml;
using WinRT;

namespace Obronix.Insider;

// Точка входа и однократный запуск.
public static class Program
{
    internal const string MutexName = "Local\\Obronix.Insider.Single";
    internal const string ShowEventName = "Local\\Obronix.Insider.Show";

    private static Mutex? _mutex;

    [STAThread]
    private static int Main(string[] args)
    {
        // Registers the code-page encodings, which .NET does not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Деинсталлятор вызывает программу отдельной копией.
        if (HasArg(args, "--uninstall"))
        {
            Settings d = Settings.Load();
            if (ProxyMode.Read().Enabled)
            {
                // Item2 is the message part of the (ok, message) result.
                Log.Info("удаление: " + ProxyMode.Disable(d).Item2);
            }
            AutoStart.Remove();
            return 0;
        }

        // Диагностика из командной строки.
        int cli = Cli(args);
        // A command-line command returns its own exit code without creating a window or taking the
        // mutex; -1 means no command was found.
        if (cli >= 0)
        {
            return cli;
        }

        // Вторая копия по обычному запуску (клик по ярлыку) – показывает окно
        // первой и выходит. При запуске при входе в систему вторая копия сразу
        // выходит молча.
        _mutex = new Mutex(true, MutexName, out bool first);
        Log.Info($"main: pid {Environment.ProcessId}, первая копия {first}, аргументы [{string.Join(' ', args)}]");
        if (!first)
        {
            // A start at sign-in passes --background and must not pop up a running window.
            if (!HasArg(args, "--background"))
            {
                try
                {
                    using EventWaitHandle show = EventWaitHandle.OpenExisting(ShowEventName);
                    show.Set();
                }
                catch
                {
                    // первая копия ещё не создала событие; не страшно
                }
            }
            return 0;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Log.Info("main: Application.Start");
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            _ = new App(args);
        });
        // Keeps the mutex alive until Application.Start returns, so the second-copy check keeps
        // working for the whole session.
        GC.KeepAlive(_mutex);
        return 0;
    }

    // --status | --enable | --disable | --channel <id> | --leave.
    private static int Cli(string[] args)
    {
        // Only the first command found counts; the other arguments are ignored.
        string? command = Array.Find(args, a => a is "--status" or "--enable" or "--disable" or "--channel" or "--leave");
        if (command == null)
        {
            return -1;
        }
        Settings settings = Settings.Load();
        bool ok = true;
        string message;
        switch (command)
        {
            case "--enable":
                (ok, message) = ProxyMode.Enable(settings);
                break;
            case "--disable":
                (ok, message) = ProxyMode.Disable(settings);
                break;
            case "--leave":
                (ok, _, message) = InsiderChannel.Leave(settings);
                break;
            case "--channel":
                // A missing id after --channel becomes an empty string, which matches no channel
                // and is reported as unknown.
                string id = Array.IndexOf(args, "--channel") + 1 < args.Length
                    ? args[Array.IndexOf(args, "--channel") + 1]
                    : "";
                // The channel is looked up in all channels without the Server filter used by the
                // window.
                ChannelInfo? target = InsiderChannel.All.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    ok = false;
                    message = "неизвестный канал: " + id;
                    break;
                }
                (ok, bool reboot, message) = InsiderChannel.Enroll(target, settings);
                message += reboot ? " [нужна перезагрузка]" : "";
                break;
            default:
                message = "состояние";
                break;
        }
        // The state is read after every command, so the log shows the result, including for
        // --status.
        ProxyState proxy = ProxyMode.Read();
        ChannelState channel = InsiderChannel.Read();
        Log.Info($"CLI {command}: {(ok ? "OK" : "СБОЙ")} – {message} | режим {proxy.Kind} ({proxy.AutoconfigUrl ?? "-"}) | канал {channel.Current?.Id ?? channel.RawBranch ?? "нет"}, flightsigning {(channel.FlightSigning ? "да" : "нет")}, телеметрия {(channel.Telemetry ? "да" : "нет")}, сборка {channel.Build}");
        // Exit code 0 on success and 1 on failure, both of which are non-negative as Main expects.
        return ok ? 0 : 1;
    }

    internal static bool HasArg(string[] args, string name) =>
        Array.Exists(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
}
