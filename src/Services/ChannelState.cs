namespace Obronix.Insider.Services;

/// <summary>
/// Current Insider configuration.
/// </summary>
public sealed record ChannelState(
    ChannelInfo? Current,
    bool FlightSigning,
    bool Telemetry,
    string? RawBranch,
    int Build,
    bool IsServer);
