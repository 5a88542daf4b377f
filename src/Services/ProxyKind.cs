namespace Obronix.Insider.Services;

/// <summary>
/// Что стоит в системном прокси WinHTTP (ProxyState.Kind).
/// </summary>
public enum ProxyKind
{
    Off = 0,
    Ours = 1,
    ObronixAi = 2,
    Other = 3,
}
