namespace Obronix.Insider.Services;

/// <summary>
/// Explicit numeric values; changing one changes what stored numbers mean.
/// </summary>
public enum ProxyKind
{
    Off = 0,
    Ours = 1,
    ObronixAi = 2,
    Other = 3,
}
