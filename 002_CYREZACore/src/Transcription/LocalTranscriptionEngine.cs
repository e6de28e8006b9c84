using System.IO;
using System.Text;
using Whisper.net;

namespace CYREZA.Core.Transcription;

/// <summary>
/// Offline transcription for Settings → Processing (Local) using a local whisper model via
/// whisper.net.
/// </summary>
public sealed class LocalTranscriptionEngine : ITranscriptionEngine
{
	private readonly WhisperModelManager _models;

	public LocalTranscriptionEngine(WhisperModelManager models)
	{
		_models = models;
	}

	/// <summary>
	/// preConverted is accepted for the shared interface but has no effect here.
	/// </summary>
	public async Task<string> TranscribeAsync(string audioFilePath, string language, bool preConverted = false, CancellationToken ct = default)
	{
		// Downloads the model first if it isn't on disk yet.
		await _models.EnsureReadyAsync(ct).ConfigureAwait(false);

		// An empty language means "auto" (let the model detect); anything else pins the
		// spoken language. preConverted is unused here.
		return await Task.Run(async () =>
		{
			// A new factory and processor are built for every call and disposed when it returns.
			using var factory = WhisperFactory.FromPath(_models.ModelPath);
			using var processor = factory.CreateBuilder()
				.WithLanguage(string.IsNullOrEmpty(language) ? "auto" : language)
				.Build();

			var output = new StringBuilder();
			await using var audioStream = File.OpenRead(audioFilePath);
			await foreach (var segment in processor.ProcessAsync(audioStream, ct).ConfigureAwait(false))
			{
				// Segments are concatenated without separators, unlike the cloud path, which
				// inserts spaces.
				output.Append(segment.Text);
			}
			return output.ToString();
		}, ct).ConfigureAwait(false);
	}
}
