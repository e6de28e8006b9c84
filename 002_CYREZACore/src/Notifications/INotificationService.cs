namespace CYREZA.Core.Notifications;

/// <summary>
/// Restrained user feedback for status that lands while the app is minimized to tray.
/// </summary>
public interface INotificationService
{
    /// <summary>Success / info ("Pasted to clipboard", "Copied to clipboard").</summary>
    void Info(string message);

    /// <summary>Failure / blocked / warning ("Aborted: no transcription was recorded.").</summary>
    void Error(string message);
}

/// <summary>
/// Audio cues at recording start and recording stop.
/// </summary>
public interface ISoundCueService
{
    /// <summary>
    /// Start cue and stop cue, one per recording boundary.
    /// </summary>
    void PlayStart();
    void PlayStop();
}
