namespace CYREZA.Core.Settings;

/// <summary>
/// Whether transcription happens online (cloud) or offline (on-device).
/// </summary>
public enum ProcessingMode
{
    /// <summary>
    /// Online needs a plan where AllowsOnline is true.
    /// </summary>
    Online,
    Offline,
}
