/*
 * Captures microphone audio in the device's own format into a temp WAV file and raises a 0..1
 * level for each buffer. On stop, that file is converted to 16 kHz 16-bit mono. Calls go
 * StartAsync, then either StopAsync or Cancel. The capture, writer, raw path and stop-signal
 * fields hold the state of the one recording in progress, and Cleanup releases the capture and
 * writer. StopAsync waits for the RecordingStopped event before closing the writer, so the last
 * buffers reach the raw file first.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using CYREZA.Core.Recording;
using CYREZA.Core.Settings;

namespace CYREZA.Platform.Windows;

/// <summary>Records audio from the selected microphone via WASAPI. Audio is written to a
/// raw temp file while recording; <see cref="StopAsync"/> transcodes it to a compact file.</summary>
public sealed class WasapiAudioCaptureService : IAudioCaptureService
{
    private const int TargetSampleRate = 16_000;

    // Raw RMS runs low for speech: a normal-volume mic read ~0.05-0.15, which left
    // the overlay waveform a ghost of itself. Scale it before clamping.
    private const double LevelGain = 4.0;

    private readonly ISettingsStore _settings;
    private WasapiCapture? _capture;
    private WaveFileWriter? _rawWriter;
    private string? _rawPath;
    /// <summary>
    /// Completed by OnRecordingStopped. StopAsync awaits it so that no DataAvailable write runs
    /// alongside the writer's disposal.
    /// </summary>
    private TaskCompletionSource<bool>? _stoppedTcs;

    public WasapiAudioCaptureService(ISettingsStore settings) => _settings = settings;

    public event EventHandler<float>? LevelChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_capture != null)
            throw new InvalidOperationException("Capture already in progress.");

        using var enumerator = new MMDeviceEnumerator();
        var device = ResolveInputDevice(enumerator);

        var capture = new WasapiCapture(device);
        _rawPath = Path.Combine(Path.GetTempPath(), $"cyreza-raw-{Guid.NewGuid():N}.wav");
        _rawWriter = new WaveFileWriter(_rawPath, capture.WaveFormat);
        _stoppedTcs = new TaskCompletionSource<bool>();

        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;

        // Assigned before StartRecording, so Cleanup in the catch below can unsubscribe from and
        // dispose this capture.
        _capture = capture;
        try
        {
            capture.StartRecording();
        }
        catch (Exception ex)
        {
            Cleanup();
            // The raw temp file is deleted once Cleanup has closed its writer, as Cancel does.
            try { File.Delete(_rawPath); } catch (IOException) { }
            throw new RecordingException("Audio engine failed to start: " + ex.Message, ex);
        }

        return Task.CompletedTask;
    }

    public async Task<string> StopAsync()
    {
        if (_capture == null || _rawWriter == null || _rawPath == null)
            throw new InvalidOperationException("No recording in progress.");

        _capture.StopRecording();
        await (_stoppedTcs?.Task ?? Task.CompletedTask);

        // The format and path are read before Cleanup, which nulls the writer. Disposing the
        // writer there finishes the WAV file, so WaveFileReader can then open it.
        var sourceFormat = _rawWriter.WaveFormat;
        var rawPath = _rawPath;
        Cleanup();

        // Mix down and resample to 16 kHz mono WAV in one pass.
        var outputPath = Path.ChangeExtension(rawPath, null) + "-16k.wav";
        ResampleTo16kMono(rawPath, outputPath, sourceFormat);
        File.Delete(rawPath);
        return outputPath;
    }

    public void Cancel()
    {
        if (_capture == null) return;
        var rawPath = _rawPath;
        // Unlike StopAsync, this does not wait for RecordingStopped before cleaning up and
        // deleting the raw file.
        _capture.StopRecording();
        Cleanup();
        if (rawPath != null && File.Exists(rawPath))
        {
            try { File.Delete(rawPath); } catch (IOException) { }
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The raw bytes are written before the level check, so the file keeps every buffer even
        // when no level can be computed.
        _rawWriter?.Write(e.Buffer, 0, e.BytesRecorded);

        // Level for the overlay waveform: RMS over the buffer, normalized 0..1.
        double sum = 0;
        double normalized;
        // 32-bit buffers are read as IEEE floats already in the range -1..1, and 16-bit buffers as
        // signed integers scaled by 32767 below. Any other bit depth is still written to the file
        // but raises no level.
        if (_capture?.WaveFormat.BitsPerSample == 32 && e.BytesRecorded >= 4)
        {
            int count = e.BytesRecorded / 4;
            for (int i = 0; i < count; i++)
            {
                double s = BitConverter.ToSingle(e.Buffer, i * 4);
                sum += s * s;
            }
            normalized = Math.Sqrt(sum / count);
        }
        else if (_capture?.WaveFormat.BitsPerSample == 16 && e.BytesRecorded >= 2)
        {
            int count = e.BytesRecorded / 2;
            for (int i = 0; i < count; i++)
            {
                double s = BitConverter.ToInt16(e.Buffer, i * 2);
                sum += s * s;
            }
            normalized = Math.Sqrt(sum / count) / 32767.0;
        }
        else
        {
            return;
        }

        // For example, an RMS of 0.1 becomes 0.4, and any RMS of 0.25 or more clamps to 1.
        var level = (float)Math.Clamp(normalized * LevelGain, 0.0, 1.0);
        LevelChanged?.Invoke(this, level);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e) => _stoppedTcs?.TrySetResult(true);

    private void Cleanup()
    {
        if (_capture != null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }
        _rawWriter?.Dispose();
        _rawWriter = null;
    }

    private MMDevice ResolveInputDevice(MMDeviceEnumerator enumerator)
    {
        // The saved id is tried first and used only if that device is active now. A disabled or
        // unplugged device falls back to the default communications capture endpoint.
        var preferredId = _settings.Get<string?>("selectedMicrophoneId", null);
        if (!string.IsNullOrEmpty(preferredId))
        {
            try
            {
                var device = enumerator.GetDevice(preferredId);
                if (device.State == DeviceState.Active)
                    return device;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Preferred device gone (unplugged) — fall through to the default.
            }
        }

        try
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Raised when there is no default capture endpoint either.
            throw new RecordingException("No microphone is available.");
        }
    }

    private static void ResampleTo16kMono(string sourcePath, string destPath, WaveFormat sourceFormat)
    {
        var targetFormat = new WaveFormat(TargetSampleRate, 16, 1);
        using var reader = new WaveFileReader(sourcePath);
        using var resampler = new MediaFoundationResampler(reader, targetFormat);
        // Quick burst, not music mastering.
        resampler.ResamplerQuality = 60;
        // Reads the whole raw file through the resampler, which converts sample rate, channel
        // count and sample format to targetFormat in one pass.
        WaveFileWriter.CreateWaveFile(destPath, resampler);
    }
}

/// <summary>Faults raised while opening or driving the microphone.</summary>
public sealed class RecordingException : Exception
{
    public RecordingException(string message, Exception? inner = null) : base(message, inner) { }
}
