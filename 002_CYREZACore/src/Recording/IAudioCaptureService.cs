namespace CYREZA.Core.Recording;

/// <summary>
/// Captures microphone audio to a file on disk; <see cref="StopAsync"/> returns its path.
/// </summary>
public interface IAudioCaptureService
{
    /// <summary>
    /// Start and stop bracket one capture; Cancel abandons it without returning a path.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    Task<string> StopAsync();
    void Cancel();
    /// <summary>
    /// Raised with the current input level while capturing.
    /// </summary>
    event EventHandler<float>? LevelChanged;
}
