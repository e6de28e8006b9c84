namespace CYREZA.Core.Recording;

/// <summary>
/// Lists the microphones available for recording.
/// </summary>
public interface IMicrophoneCatalog
{
    /// <summary>
    /// Returns the microphones currently available.
    /// </summary>
    IReadOnlyList<MicrophoneDevice> GetAvailableMicrophones();
}
