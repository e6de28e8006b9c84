namespace CYREZA.Core.Recording;

/// <summary>
/// Whether this recording came from on-device capture or from the user importing an existing
/// audio/video file.
/// </summary>
public enum RecordingSource
{
    /// <summary>
    /// Recorded is live capture; Imported is an existing file.
    /// </summary>
    Recorded,
    Imported,
}
