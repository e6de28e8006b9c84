namespace CYREZA.Core.Recording;

/// <summary>One capture device as enumerated for the tray Microphone submenu. Pure data (Id +
/// Name + IsSystemDefault).</summary>
public sealed record MicrophoneDevice(string Id, string Name, bool IsSystemDefault);
