using NAudio.Wave;
using CYREZA.Core.Recording;

namespace CYREZA.Platform.Windows;

/// <summary>Peak waveform for the recording timeline, decoded on a worker thread.
/// The audio is split into a fixed number of buckets and each bucket keeps its
/// loudest sample. MediaFoundationReader picks the decoder for the file, so
/// compressed and uncompressed recordings share one code path.</summary>
public sealed class NAudioWaveformExtractor : IWaveformExtractor
{
    public Task<float[]> ExtractPeaksAsync(string audioFilePath, int bucketCount, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            using var reader = new MediaFoundationReader(audioFilePath);
            var provider = reader.ToSampleProvider();
            // Guards the frame division against a format that reports zero channels.
            var channelCount = Math.Max(1, provider.WaveFormat.Channels);
            // Total frames are estimated from duration; the clamp to at least 1 avoids dividing by
            // zero for an empty file.
            var totalFrames = Math.Max(1L,
                (long)(reader.TotalTime.TotalSeconds * provider.WaveFormat.SampleRate));

            var peaks = new float[bucketCount];
            // A buffer length that is a multiple of channelCount keeps reads aligned to whole
            // frames.
            var buffer = new float[channelCount * 4096];   // whole sample frames
            long frame = 0;

            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                var frames = read / channelCount;
                for (var i = 0; i < frames; i++)
                {
                    // Loudest channel of the frame. Averaging channels lets
                    // opposite phase cancel down to "silence" under rendering.
                    var peak = 0f;
                    for (var c = 0; c < channelCount; c++)
                        peak = Math.Max(peak, Math.Abs(buffer[i * channelCount + c]));
                    // Maps a frame to its bucket: with 1,000 buckets and 160,000 frames, frame
                    // 80,000 lands in bucket 500. The Min keeps frames past an underestimated
                    // duration in the last bucket.
                    var bucket = (int)Math.Min(bucketCount - 1, frame * bucketCount / totalFrames);
                    peaks[bucket] = Math.Max(peaks[bucket], peak);
                    frame++;
                }
            }
            return peaks;
        }, ct);
}
