namespace CYREZA.Core.Transcription;

/// <summary>
/// Contract for turning a recorded audio file into text; callers pass a language and may cancel
/// through the token while transcription runs.
/// </summary>
public interface ITranscriptionEngine
{
    /// <summary>
    /// Transcribes the audio file at <paramref name="audioFilePath"/> and returns the
    /// recognized text.
    /// </summary>
    /// <param name="preConverted">
    /// True when <paramref name="audioFilePath"/> is already a 16 kHz mono 16-bit PCM WAV;
    /// engines then skip re-converting it.
    /// </param>
    Task<string> TranscribeAsync(
        string audioFilePath,
        string language,
        bool preConverted = false,
        CancellationToken ct = default);
}
