using NAudio.Wave;
using CYREZA.Core.Recording;

namespace CYREZA.Platform.Windows;

/// <summary>Windows upload-audio preparation. AAC for online (cloud) transcription,
/// WAV for offline (Whisper) transcription. Offloaded to a worker thread -- audio conversion is
/// CPU-bound and must not run on the UI thread.</summary>
public sealed class MediaFoundationAudioPreparer : IAudioPreparer
{
    private const int TargetSampleRate = 16_000;
    private const int TargetBitRate = 32_000;

    public Task<string> PrepareCompactAsync(string sourcePath, CancellationToken ct = default)
    {
        // A new GUID name per call keeps concurrent preparations from clobbering each other; the
        // caller owns and deletes the temp file.
        var outputPath = Path.Combine(Path.GetTempPath(), $"cyreza-prep-{Guid.NewGuid():N}.m4a");
        return Task.Run(() =>
        {
            // 16 kHz, 16-bit mono; at 32 kbps AAC that is about 4 KB per second of audio.
            var targetFormat = new WaveFormat(TargetSampleRate, 16, 1);
            using (var reader = new MediaFoundationReader(sourcePath))
            using (var resampler = new MediaFoundationResampler(reader, targetFormat) { ResamplerQuality = 60 })
            {
                // EncodeToAac takes any IWaveProvider, so the resampler feeds it directly.
                MediaFoundationEncoder.EncodeToAac(resampler, outputPath, TargetBitRate);
                return outputPath;
            }
        }, ct);
    }

    public Task<string> PrepareWavAsync(string sourcePath, CancellationToken ct = default)
    {
        var outputPath = Path.Combine(Path.GetTempPath(), $"cyreza-prep-{Guid.NewGuid():N}.wav");
        return Task.Run(() =>
        {
            var targetFormat = new WaveFormat(TargetSampleRate, 16, 1);
            using (var reader = new MediaFoundationReader(sourcePath))
            using (var resampler = new MediaFoundationResampler(reader, targetFormat) { ResamplerQuality = 60 })
            {
                WaveFileWriter.CreateWaveFile(outputPath, resampler);
                return outputPath;
            }
        }, ct);
    }
}
