using System.Drawing;
using Core = H.NotifyIcon.Core;

namespace Obronix.Insider.Services;

/// <summary>
/// Значок в трее при фоновой работе (H.NotifyIcon): меню Открыть / Включить-выключить / Инструкция /
/// Выход, подсказка и всплывающее уведомление со ссылкой. Команды приходят в поток окна.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Action<TrayCommand> _onCommand;
    // Captured on the UI thread: App's handler touches the window directly.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly Icon _image = new(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
    private readonly Core.TrayIconWithContextMenu _icon;
    private string? _balloonLink;

    public TrayIcon(Action<TrayCommand> onCommand)
    {
        _onCommand = onCommand;
        // Windows ties an icon's id to the exe's path, so the id is made from that path.
        _icon = new Core.TrayIconWithContextMenu(Environment.ProcessPath ?? "Obronix Insider")
        {
            Icon = _image.Handle,
            ToolTip = "Obronix Insider",
            ContextMenu = new Core.PopupMenu
            {
                Items =
                {
                    Item("Открыть", TrayCommand.Open),
                    Item("Включить / выключить получение сборок", TrayCommand.Toggle),
                    Item("Инструкция", TrayCommand.Guide),
                    Item("Выход", TrayCommand.Exit),
                },
            },
        };
        // Explorer (re)started, or was not up yet at sign-in: the icon is added again.
        _icon.MessageWindow.TaskbarCreated += (_, _) => { _icon.TryRemove(); Create(); };
        Create();
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            switch (e.MouseEvent)
            {
                case Core.MouseEvent.IconLeftMouseUp or Core.MouseEvent.IconLeftDoubleClick:
                    Post(() => _onCommand(TrayCommand.Open));
                    break;
                case Core.MouseEvent.BalloonToolTipClicked when _balloonLink is { } link:
                    Post(() => App.OpenUrl(link));
                    break;
            }
        };
    }

    /// <summary>
    /// The base Create runs here, on the UI thread that WinUI pumps (the context-menu variant would
    /// start a thread of its own), so a taskbar that is not there yet is an error caught and logged.
    /// </summary>
    private void Create()
    {
        try { ((Core.TrayIcon)_icon).Create(); }
        catch (Exception ex) { Log.Error("значок в трее не добавлен – жду панель задач", ex); }
    }

    private Core.PopupMenuItem Item(string text, TrayCommand cmd) => new(text, (_, _) => Post(() => _onCommand(cmd)));

    private void Post(Action action)
    {
        if (_ui != null) { _ui.Post(_ => action(), null); }
        else { action(); }
    }

    public void SetTip(string text)
    {
        try { _icon.UpdateToolTip(text); }
        catch (Exception ex) { Log.Error("подсказка значка в трее не обновлена", ex); }
    }

    /// <summary>всплывающее уведомление; щелчок по нему открывает ссылку</summary>
    public void ShowBalloon(string title, string text, string link)
    {
        _balloonLink = link;
        try { _icon.ShowNotification(title, text, Core.NotificationIcon.Info); }
        catch (Exception ex) { Log.Error("уведомление в трее не показано", ex); }
    }

    public void Dispose()
    {
        _icon.Dispose();
        _image.Dispose();
    }
}
