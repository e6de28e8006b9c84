namespace CYREZA.Core.Recording;

/// <summary>
/// The rolling window of live microphone RMS levels that drives the pill's scrolling waveform.
/// Push appends a sample from the right and drops the oldest, so the bars scroll right-to-left with
/// the most recent sample always at the rightmost index. Reset zeroes the window so the waveform
/// fades down when a session ends.
/// </summary>
public sealed class AudioLevels
{
    public const int BarCount = 9;

    private readonly float[] _samples = new float[BarCount];

    /// <summary>The fixed-length window of recent RMS samples, oldest first, most recent last.</summary>
    public IReadOnlyList<float> Samples => _samples;

    /// <summary>Raised after the window changes, so the pill's waveform can redraw.</summary>
    public event EventHandler? Changed;

    /// <summary>Appends a sample from the right (clamped to 0..1), dropping the oldest.</summary>
    public void Push(float amplitude)
    {
        // Clamping keeps every bar in 0..1 even if the caller passes a louder or negative level.
        float clamped = Math.Clamp(amplitude, 0f, 1f);
        // Shifts every sample one slot left so index 0 drops off and the last slot frees up; with
        // 9 bars that copies 8 values.
        Array.Copy(_samples, 1, _samples, 0, BarCount - 1);
        _samples[BarCount - 1] = clamped;
        // Raised on every push, so listeners redraw once per sample.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Zeroes the window (waveform fades to idle when a session ends).</summary>
    public void Reset()
    {
        // All nine slots become zero, so the waveform shows no level until new samples arrive.
        Array.Clear(_samples);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
