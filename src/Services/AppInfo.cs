namespace Obronix.Insider.Services;

/// <summary>Сведения о программе.</summary>
public static class AppInfo
{
    /// <summary>версия major.minor.build (Version в Obronix.Insider.csproj)</summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
