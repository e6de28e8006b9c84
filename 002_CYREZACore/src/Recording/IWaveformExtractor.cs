namespace CYREZA.Core.Recording;

/// <summary>
/// Decodes an audio file and returns per-bucket peak amplitudes for waveform display.
/// </summary>
public interface IWaveformExtractor
{
    /// <summary>
    /// Returns up to bucketCount peak values for the given file.
    /// </summary>
    Task<float[]> ExtractPeaksAsync(string audioFilePath, int bucketCount, CancellationToken ct = default);
}
