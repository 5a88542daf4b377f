namespace Obronix.Insider.Services;

/// <summary>
/// Explicit numeric values; changing one changes what stored numbers mean.
/// </summary>
public enum TrayCommand
{
    Open = 0,
    Toggle = 1,
    Guide = 2,
    Exit = 3,
}
