namespace Obronix.Insider.Services;

/// <summary>Обновление из подписанного файла версии: установщик, его зеркало, размер и sha256, доля раздачи в процентах.</summary>
public sealed record UpdateInfo(Version Version, string Url, string? Mirror, long Size, string Sha256, int Percent, string Notes);
