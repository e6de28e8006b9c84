using CYREZA.Core.Settings;

namespace CYREZA.Core.Transcription;

/// <summary>
/// Picks the local (offline) or cloud transcription engine per call based on
/// <see cref="ProcessingMode"/>. Read fresh on every call rather than subscribing, so a
/// mode change in Settings applies immediately with no restart needed.
/// </summary>
public sealed class TranscriptionEngineRouter : ITranscriptionEngine
{
	private readonly ITranscriptionEngine _cloud;
	private readonly ITranscriptionEngine _local;
	private readonly ISettingsStore _settings;

	public TranscriptionEngineRouter(ITranscriptionEngine cloud, ITranscriptionEngine local, ISettingsStore settings)
	{
		_cloud = cloud;
		_local = local;
		_settings = settings;
	}

	public Task<string> TranscribeAsync(string audioFilePath, string language, bool preConverted = false, CancellationToken ct = default)
	{
		// Defaults to Online when the setting is absent, and any mode other than Offline goes to
		// the cloud.
		var mode = _settings.Get("processingMode", ProcessingMode.Online);
		return (mode == ProcessingMode.Offline ? _local : _cloud).TranscribeAsync(audioFilePath, language, preConverted, ct);
	}
}
