namespace CYREZA.Core.Recording;

/// <summary>
/// Watches the live mic level and fires <see cref="SilenceDetected"/> once there has been sustained
/// silence on the current utterance so the session can stop on its own.
///
/// <para>Uses a <b>relative</b> threshold, not a fixed floor. The monitor tracks a running peak RMS
/// for the utterance and calls a frame silent when the current RMS drops below
/// <see cref="RelativeSilenceFraction"/> of that peak (with a small absolute floor so a quiet room
/// whose peak is itself tiny still gates). A fixed loudness floor either clips speech in a quiet room
/// or never fires in a noisy one; relative adapts to context. Lets the user speak a sentence + a pause
/// and auto-stop at the pause rather than holding the hotkey.</para>
///
/// <para>The detection logic is a pure type fed <c>(float rms, DateTimeOffset now)</c>, so the
/// threshold/silence-duration logic is unit-testable without a timer. Once <see cref="SilenceDetected"/>
/// fires, the monitor disarms itself so it fires at most once per recording (until <see cref="Arm"/>
/// re-arms it for the next one).</para>
/// </summary>
public sealed class AutoStopMonitor
{
    /// <summary>How long of sustained, relative-quiet audio counts as "the pause" (2 seconds).</summary>
    public static readonly TimeSpan SilenceDuration = TimeSpan.FromSeconds(2);

    /// <summary>A frame is silent when its RMS falls below this fraction of the utterance's peak RMS (0..1).</summary>
    public const float RelativeSilenceFraction = 0.15f;

    /// <summary>An absolute RMS floor so a quiet room whose peak is itself tiny still counts frames as silent.</summary>
    public const float AbsoluteSilenceFloor = 0.01f;

    /// <summary>Raised once, when the configured silence on this utterance has elapsed (auto-stop fires).</summary>
    public event EventHandler? SilenceDetected;

    private DateTimeOffset _lastLoudAt;
    private float _peakRms;
    private bool _armed;

    /// <summary>Arms the monitor for a new recording: clears history, sets the anchor time to the recording start.</summary>
    public void Arm(DateTimeOffset recordingStartedAt)
    {
        _lastLoudAt = recordingStartedAt;
        // Peak restarts at zero, so the first frames of each recording are judged only against the
        // absolute floor.
        _peakRms = 0f;
        _armed = true;
    }

    /// <summary>Disarms with no event (normal stop path). Re-call <see cref="Arm"/> for the next recording.</summary>
    public void Disarm() => _armed = false;

    /// <summary>
    /// Feeds one RMS sample at the monitor's clock. Loud relative to the peak resets the silence timer;
    /// a sustained block of quiet (≥ <see cref="SilenceDuration"/>) emits <see cref="SilenceDetected"/> and
    /// disarms. Deterministic: no real DateTime.Now — injected <paramref name="now"/> drives tests.
    /// </summary>
    public void OnLevel(float rms, DateTimeOffset now)
    {
        if (!_armed)
        {
            return;
        }

        // The peak only ever rises within one recording, so a single loud frame raises the bar for
        // the rest of it.
        _peakRms = Math.Max(_peakRms, rms);
        // Example: a peak of 0.4 gives a threshold of 0.06, while a peak of 0.02 gives 0.003, so
        // the 0.01 floor applies instead.
        float threshold = Math.Max(AbsoluteSilenceFloor, _peakRms * RelativeSilenceFraction);

        if (rms >= threshold)
        {
            _lastLoudAt = now;
            return;
        }

        // Measured from the last loud frame, or from the recording start if nothing was loud yet,
        // so a silent recording stops about two seconds in.
        if (now - _lastLoudAt >= SilenceDuration)
        {
            // Disarming before raising the event means a handler that feeds more levels cannot
            // trigger a second stop.
            _armed = false;
            SilenceDetected?.Invoke(this, EventArgs.Empty);
        }
    }
}
