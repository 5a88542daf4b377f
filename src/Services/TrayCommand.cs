namespace Obronix.Insider.Services;

/// <summary>
/// Команда из меню значка в трее.
/// </summary>
public enum TrayCommand
{
    Open = 0,
    Toggle = 1,
    Guide = 2,
    Exit = 3,
}
