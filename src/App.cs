/*
 * Starts the app, keeps background mode (tray icon, new-build watcher, autostart task) in step
 * with the saved setting, and lets a second launch bring up the running window. OnLaunched
 * captures the UI dispatcher queue first, because the listener thread and watcher callbacks post
 * all UI work through it. A background launch with background work turned off removes the
 * autostart task and exits before any window exists. Quit sets a volatile flag that ends the
 * listener loop and makes repeated calls do nothing.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Threading;
using System.Diagnostics;
using Obronix.Insider.Services;

namespace Obronix.Insider;

// Приложение: проверка запуска, окно, автозапуск в фоне, трей, выборка.

public partial class App : Application
{
    public const string GuideUrl = "https://www.insider-guide.example/page.php?id=11212";

    public static App Current => (App)Application.Current;
    public MainWindow Window { get; private set; } = null!;
    public Settings Settings { get; } = Settings.Load();

    private readonly string[] _args;
    private DispatcherQueue _dq = null!;
    private TrayIcon? _tray;
    private NewsWatcher? _news;
    private EventWaitHandle? _showEvent;
    private Thread? _showThread;
    /// <summary>
    /// Volatile because the listener thread reads it while Quit writes it; once set, it also stops
    /// Quit from running a second time.
    /// </summary>
    private volatile bool _quitting;

    public App(string[] args)
    {
        _args = args;
        Log.Info("app: InitializeComponent");
        InitializeComponent();
        Log.Info("app: ресурсы загружены");
        UnhandledException += (_, e) => Log.Error("необработанное исключение: " + e.Message + " | " + e.Exception, null);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("необработанное исключение (домен)", e.ExceptionObject as Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        _dq = DispatcherQueue.GetForCurrentThread();
        bool background = Program.HasArg(_args, "--background");

        Log.Info("запуск " + AppInfo.Version + (background ? " (в фоне, планировщик)" : ""));
        Toast.Init();
        Migration.CleanupOldAutostart();
        Migration.RestoreModeFromV1(Settings);
        ProxyMode.CleanupStaleLocalPac();

        if (background && !Settings.Background)
        {
            // запуск в фоне при выключенной фоновой работе: задание автозапуска
            // осталось лишним – убираю его и выхожу
            Log.Info("фоновая работа выключена – задание автозапуска лишнее, снимаю и выхожу");
            AutoStart.Remove();
            Exit();
            return;
        }

        try { Window = new MainWindow(); }
        catch (Exception ex) { Log.Error("окно не создано: " + ex, null); throw; }
        Log.Info("app: окно создано");

        StartShowListener();
        ApplyBackground(Settings.Background, startup: true);

        // A background launch leaves the window hidden until the tray Open command or a second
        // launch shows it.
        if (!background)
            Window.ShowAndActivate();
    }

    // ===== фоновая работа: трей, выборка сборок, автозапуск =====
    public void ApplyBackground(bool on, bool startup = false)
    {
        // The setting is saved on every call, including the startup call, before any tray or
        // watcher is created or disposed.
        Settings.Background = on; Settings.Save();
        if (on)
        {
            // The ??= and the null check let repeated calls with on=true reuse the existing tray
            // and watcher instead of creating second ones.
            _tray ??= new TrayIcon(OnTrayCommand);
            if (_news == null)
            {
                _news = new NewsWatcher(Settings);
                _news.NewItem += item =>
                {
                    // The notification is shown on the UI thread; if Toast.Show returns false, a
                    // tray balloon is used instead, and no balloon appears once the tray is gone.
                    _dq.TryEnqueue(() =>
                    {
                        if (!Toast.Show("Новая инсайдерская сборка", item.Title, item.Link))
                            _tray?.ShowBalloon("Новая инсайдерская сборка", item.Title, item.Link);
                    });
                };
                _news.Start();
            }
            // The task is installed only when AutoStart.IsCurrent reports false.
            if (!AutoStart.IsCurrent()) AutoStart.Install();
        }
        else
        {
            _news?.Dispose(); _news = null;
            _tray?.Dispose(); _tray = null;
            // A user toggle always removes the task; at startup it is removed only if
            // AutoStart.Exists reports one.
            if (!startup || AutoStart.Exists()) AutoStart.Remove();
        }
    }

    public void RefreshTray() =>
        _tray?.SetTip(ProxyMode.Read().Enabled ? "Obronix Insider – получение сборок включено"
                                               : "Obronix Insider – получение сборок выключено");

    private void OnTrayCommand(TrayCommand cmd)
    {
        switch (cmd)
        {
            case TrayCommand.Open: Window?.ShowAndActivate(); break;
            case TrayCommand.Toggle: Window?.ToggleProxyFromTray(); break;
            case TrayCommand.Guide: OpenUrl(GuideUrl); break;
            case TrayCommand.Exit: Quit(); break;
        }
    }

    // второй запуск просит уже работающий экземпляр показать окно (именованное событие)
    private void StartShowListener()
    {
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
        _showThread = new Thread(() =>
        {
            while (!_quitting)
            {
                // Waiting in one-second slices makes the loop recheck _quitting at least once a
                // second, and the second check drops a signal that arrives after Quit began;
                // auto-reset means each signal is consumed by one wait.
                if (_showEvent.WaitOne(1000) && !_quitting)
                    _dq.TryEnqueue(() => Window?.ShowAndActivate());
            }
        }) { IsBackground = true, Name = "show-listener" };
        _showThread.Start();
    }

    // Выход: получение сборок (режим и канал) НЕ снимается.
    public void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        Log.Info("выход (режим и канал не трогаются – настройка системы остаётся)");
        _news?.Dispose();
        _tray?.Dispose();
        Window?.CloseForQuit();
        Exit();
    }

    public static void OpenUrl(string url)
    {
        // The link is passed as a single quoted argument, and a failure to start the process is
        // only logged.
        try { Process.Start(new ProcessStartInfo(Proc.Sys(@"..\explorer.exe"), "\"" + url + "\"") { UseShellExecute = false }); }
        catch (Exception ex) { Log.Error("не открылась ссылка " + url, ex); }
    }
}
