namespace CYREZA.Core.Recording;

/// <summary>
/// Re-encodes raw recorder output into a compact upload file and a WAV file.
/// </summary>
public interface IAudioPreparer
{
    /// <summary>Re-encode to the compact upload format. Returns the path of the produced file.</summary>
    Task<string> PrepareCompactAsync(string sourcePath, CancellationToken ct = default);

    /// <summary>Re-encode to WAV. Returns the path of the produced file.</summary>
    Task<string> PrepareWavAsync(string sourcePath, CancellationToken ct = default);
}
