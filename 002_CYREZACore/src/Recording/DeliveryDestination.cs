namespace CYREZA.Core.Recording;

/// <summary>
/// Pure record carrying the foreground app that was focused when a recording session started — the
/// destination the finished transcript/polish is delivered back to. <see cref="ExecutablePath"/> is
/// optional and may be null.
/// </summary>
public sealed record DeliveryDestination(string ProcessName, string AppName, string? ExecutablePath = null);
