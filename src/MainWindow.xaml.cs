/*
 * Shows and changes two system settings, the service proxy and the Insider channel, plus the app's
 * background mode, and shows the newest news item. RefreshAsync reads both settings off the UI
 * thread, stores them in _proxy and _channel, and then ShowProxy and ShowChannel redraw the
 * controls from those fields. Each action sets _busy, runs its service call in Task.Run, reports
 * the result through Say and then calls RefreshAsync again. _loadingState stops control event
 * handlers from acting while the code itself sets those controls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Obronix.Insider.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace Obronix.Insider;

// Окно программы. Крестик либо прячет окно (если включена фоновая работа),
// либо завершает приложение; по-настоящему окно закрывается только через
// CloseForQuit при полном выходе.
public sealed partial class MainWindow : Window
{
    private readonly nint _hwnd;
    /// <summary>
    /// Runs parallel to ChannelChoice.Items, so combo index i maps to _choices[i]; the final entry
    /// is null and stands for not participating.
    /// </summary>
    private readonly List<ChannelInfo?> _choices = new();
    /// <summary>
    /// Only CloseForQuit sets this, and it lets the next Closing event pass through.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while code sets controls, so Toggled and SelectionChanged ignore those changes.
    /// </summary>
    private bool _loadingState;
    /// <summary>
    /// Shared by the proxy and channel actions, so only one of them runs at a time and each one's
    /// button stays disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Both stay null until the first RefreshAsync finishes, and the Show methods return early
    /// until then.
    /// </summary>
    private ProxyState? _proxy;
    private ChannelState? _channel;

    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);

    public MainWindow()
    {
        InitializeComponent();
        _hwnd = WindowNative.GetWindowHandle(this);
        Title = "Obronix Insider";

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarArea);

        SystemBackdrop = new MicaBackdrop();

        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        // The size is given at 96 DPI and scaled; at 144 DPI the scale is 1.5, so the window is
        // 720 by 1410 pixels.
        double scale = GetDpiForWindow(_hwnd) / 96.0;
        SizeInt32 size = new((int)(480 * scale), (int)(940 * scale));
        RectInt32 area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Keeps a 40-pixel scaled margin; on a 900-pixel-tall work area at scale 1, the height
        // becomes min(940, 860) = 860.
        size.Height = Math.Min(size.Height, area.Height - (int)(40 * scale));
        // Centres the window in the work area of its display, or of the primary display if none is
        // found.
        AppWindow.MoveAndResize(new RectInt32(
            area.X + (area.Width - size.Width) / 2,
            area.Y + (area.Height - size.Height) / 2,
            size.Width, size.Height));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsResizable = false;
        }
        AppWindow.Closing += AppWindow_Closing;

        VersionText.Text = "Версия " + AppInfo.Version + " · news.example";
        FillChannels();
        // Guarded so that loading the saved value neither reapplies background mode nor shows a
        // notice.
        _loadingState = true;
        BackgroundSwitch.IsOn = App.Current.Settings.Background;
        _loadingState = false;
        // Both calls are fire-and-forget; the window opens before the state or the news arrives.
        _ = RefreshAsync();
        _ = LoadNewsAsync();
    }

    public void ShowAndActivate()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter &&
            presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }
        AppWindow.Show();
        Activate();
        // Без явной просьбы Windows может не дать процессу вывести окно
        // вперёд. Поэтому ещё и напрямую.
        SetForegroundWindow(_hwnd);
        // Re-reads the state each time the window is shown, since it may have changed while the
        // window was hidden.
        _ = RefreshAsync();
    }

    public void CloseForQuit()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// The close request is always cancelled unless _allowClose is set: it either hides the window
    /// or goes through the app's quit path.
    /// </summary>
    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_allowClose)
        {
            return; // итоговое закрытие при полном выходе
        }
        if (App.Current.Settings.Background)
        {
            args.Cancel = true;
            sender.Hide();
            return;
        }
        // Закрытие окна – и есть выход из приложения.
        args.Cancel = true;
        App.Current.Quit();
    }

    // ---------------------------------------------------------------- состояние

    private async Task RefreshAsync()
    {
        (ProxyState proxy, ChannelState channel) = await Task.Run(() =>
            (ProxyMode.Read(), InsiderChannel.Read()));
        _proxy = proxy;
        _channel = channel;
        ShowProxy();
        ShowChannel();
        App.Current.RefreshTray();
    }

    private void ShowProxy()
    {
        if (_proxy == null)
        {
            return;
        }
        var green = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x10, 0x9F, 0x4B));
        var gray = (Brush)Application.Current.Resources["TextFillColorDisabledBrush"]!;
        var amber = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xE0, 0x8A, 0x00));
        // Only Ours and the default (off) case leave the button usable; when another proxy is set,
        // the button is disabled whatever _busy is.
        switch (_proxy.Kind)
        {
            case ProxyKind.Ours:
                ProxyDot.Fill = green;
                ProxyStatus.Text = "Включено";
                ProxyButton.Content = "Выключить";
                ProxyButton.IsEnabled = !_busy;
                break;
            case ProxyKind.ObronixAi:
                ProxyDot.Fill = green;
                ProxyStatus.Text = "Работает через приложение OBRONIX AI";
                // Прокси уже задан другим приложением – своя кнопка недоступна.
                ProxyButton.Content = "Включить";
                ProxyButton.IsEnabled = false;
                break;
            case ProxyKind.Other:
                ProxyDot.Fill = amber;
                ProxyStatus.Text = "В Windows задан другой прокси для служб";
                ProxyButton.Content = "Включить";
                ProxyButton.IsEnabled = false;
                break;
            default:
                ProxyDot.Fill = gray;
                ProxyStatus.Text = "Выключено";
                ProxyButton.Content = "Включить";
                ProxyButton.IsEnabled = !_busy;
                break;
        }
    }

    private void ShowChannel()
    {
        if (_channel == null)
        {
            return;
        }
        // Guarded so that setting the index from code does not run SelectionChanged and re-enable
        // the button.
        _loadingState = true;
        ChannelChoice.SelectedIndex = IndexOf(_channel.Current);
        _loadingState = false;
        // A known channel shows its title, plus a reboot note if FlightSigning is false; an
        // unknown branch shows RawBranch as it is; otherwise it shows not participating.
        ChannelStatus.Text = _channel.Current != null
            ? "Сейчас: " + _channel.Current.Title +
              (_channel.FlightSigning ? "" : " · нужна перезагрузка (подпись инсайдерских сборок ещё не включена)")
            : _channel.RawBranch != null
                ? "Сейчас: " + _channel.RawBranch
                : "Сейчас: не участвует";
        // Кнопка включается, только когда выбран другой канал.
        ChannelButton.IsEnabled = false;
    }

    private void FillChannels()
    {
        // Channels not marked ServerAllowed are skipped on Server, so _choices and the combo items
        // stay index-aligned.
        bool server = InsiderChannel.IsServer;
        foreach (ChannelInfo c in InsiderChannel.All)
        {
            if (server && !c.ServerAllowed)
            {
                continue; // в Server – только разрешённые для него каналы
            }
            _choices.Add(c);
            ChannelChoice.Items.Add(Choice(c.Title, InsiderChannel.Target(c)));
        }
        // The null sentinel goes last, matching the fallback index that IndexOf returns.
        _choices.Add(null);
        ChannelChoice.Items.Add(Choice("Не участвовать", "выйти из программы"));
    }

    private static TextBlock Choice(string title, string hint) => new()
    {
        TextWrapping = TextWrapping.Wrap,
        Inlines =
        {
            new Run { Text = title },
            new Run { Text = " · " + hint, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]! },
        },
    };

    /// <summary>
    /// Compares by Id; a channel with no matching entry, such as one hidden on Server, maps to the
    /// last index.
    /// </summary>
    private int IndexOf(ChannelInfo? c)
    {
        for (int i = 0; i < _choices.Count; i++)
        {
            if (_choices[i]?.Id == c?.Id)
            {
                return i;
            }
        }
        return _choices.Count - 1; // «Не участвовать»
    }

    private void ChannelChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingState || _channel == null)
        {
            return;
        }
        // Enabled only when idle and the pick differs from the current channel; picking the
        // current one again disables the button.
        ChannelButton.IsEnabled = !_busy && ChannelChoice.SelectedIndex >= 0 &&
            ChannelChoice.SelectedIndex != IndexOf(_channel.Current);
    }

    // ---------------------------------------------------------------- действия

    private async void ProxyButton_Click(object sender, RoutedEventArgs e)
    {
        await ToggleProxyAsync();
    }

    /// <summary>
    /// Tray entry point; it shares ToggleProxyAsync and _busy with the button, so a click while
    /// busy does nothing.
    /// </summary>
    public void ToggleProxyFromTray()
    {
        _ = ToggleProxyAsync();
    }

    private async Task ToggleProxyAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        ProxyButton.IsEnabled = false;
        ProxyBusy.IsActive = true;
        Settings settings = App.Current.Settings;
        (bool ok, string message) = await Task.Run(() =>
            ProxyMode.Read().Enabled ? ProxyMode.Disable(settings) : ProxyMode.Enable(settings));
        ProxyBusy.IsActive = false;
        // Cleared before RefreshAsync so that ShowProxy can re-enable the button.
        _busy = false;
        Say(message, ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        await RefreshAsync();
    }

    private async void ChannelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        int pick = ChannelChoice.SelectedIndex;
        if (pick < 0)
        {
            return;
        }
        _busy = true;
        ChannelButton.IsEnabled = false;
        ChannelBusy.IsActive = true;
        // A null target is the last combo item and means leaving the program.
        ChannelInfo? target = _choices[pick];
        Settings settings = App.Current.Settings;
        (bool ok, bool reboot, string message) =
            await Task.Run(() => target != null ? InsiderChannel.Enroll(target, settings) : InsiderChannel.Leave(settings));
        ChannelBusy.IsActive = false;
        _busy = false;
        // Failure gives Error; success that needs a reboot gives Warning plus a reboot button; any
        // other success gives Success.
        Say(message, ok ? reboot ? InfoBarSeverity.Warning : InfoBarSeverity.Success
                        : InfoBarSeverity.Error, reboot);
        await RefreshAsync();
    }

    private void BackgroundSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Skips the change made while the constructor loads the saved setting.
        if (_loadingState)
        {
            return;
        }
        bool on = BackgroundSwitch.IsOn;
        App.Current.ApplyBackground(on);
        Say(on
            ? "Obronix Insider будет работать в фоне и запускаться при входе в Windows."
            : "Фоновая работа выключена. Получение сборок от этого не меняется.",
            InfoBarSeverity.Informational);
    }

    private void Say(string text, InfoBarSeverity severity, bool offerReboot = false)
    {
        Notice.Message = text;
        Notice.Severity = severity;
        // The action button is replaced on each call; null removes a reboot button left from an
        // earlier notice.
        Notice.ActionButton = offerReboot ? MakeRebootButton() : null;
        Notice.IsOpen = true;
    }

    private static Button MakeRebootButton()
    {
        Button button = new() { Content = "Перезагрузить" };
        // In shutdown.exe, /r restarts, /t 5 waits five seconds first, and /c sets the message
        // shown to the user.
        button.Click += (_, _) => Proc.Run(Proc.Sys("shutdown.exe"),
            "/r /t 5 /c \"Obronix Insider: перезагрузка для инсайдерских сборок\"", 10000);
        return button;
    }

    private void UpdatesLink_Click(object sender, RoutedEventArgs e)
    {
        App.OpenUrl("ms-settings:windowsupdate");
    }

    private void GuideLink_Click(object sender, RoutedEventArgs e)
    {
        App.OpenUrl("https://news.example/page.php?id=11212");
    }

    // ------------------------------------------------------------------ новости

    private async Task LoadNewsAsync()
    {
        try
        {
            // Any failure is only logged, so LatestNews stays as it was and is made visible only
            // after a successful fetch.
            List<NewsItem> items = await NewsWatcher.FetchAsync();
            if (items.Count == 0)
            {
                return;
            }
            // Only the first item is shown, taken as the newest.
            NewsItem latest = items[0];
            Hyperlink link = new();
            link.Inlines.Add(new Run { Text = latest.Title });
            // The handler captures latest, so each link opens its own item's Link.
            link.Click += (_, _) => App.OpenUrl(latest.Link);
            LatestNews.Inlines.Clear();
            LatestNews.Inlines.Add(new Run { Text = "Последняя сборка: " });
            LatestNews.Inlines.Add(link);
            LatestNews.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Error("лента в окне", ex);
        }
    }
}
