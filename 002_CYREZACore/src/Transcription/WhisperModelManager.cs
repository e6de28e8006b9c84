using System.IO;
using Whisper.net.Ggml;

namespace CYREZA.Core.Transcription;

/// <summary>
/// Downloads and caches the whisper model for offline transcription. Downloads once on demand
/// the first time local transcription is used, not at install — <see cref="State"/> and
/// <see cref="DownloadedBytes"/> drive the download progress shown to the user.
/// </summary>
public sealed class WhisperModelManager
{
	/// <summary>
	/// Must match the file name in DefaultModelPath, or a fresh launch will not find the model it
	/// downloaded.
	/// </summary>
	private const GgmlType Model = GgmlType.Base;
	private readonly string _modelPath;

	public event EventHandler? Changed;

	public WhisperModelManager() : this(DefaultModelPath()) { }

	/// <summary>
	/// Path overload lets tests point the manager at a file other than the real AppData path.
	/// </summary>
	public WhisperModelManager(string modelPath)
	{
		_modelPath = modelPath;
		// Seed from what's already on disk so a relaunch after a successful download doesn't
		// download the model again.
		State = File.Exists(_modelPath) ? ModelDownloadState.Ready : ModelDownloadState.NotDownloaded;
	}

	public string ModelPath => _modelPath;

	public ModelDownloadState State { get; private set; }

	/// <summary>Bytes received so far on the current download, for the progress notification.</summary>
	public long DownloadedBytes { get; private set; }

	// One download shared by all callers, so concurrent callers don't each start their own
	// download; the lock guards only the hand-off of the shared task.
	private readonly Lock _gate = new();
	private Task? _downloadTask;

	/// <summary>
	/// Ensures the model file is on disk before local transcription runs. Streams the
	/// download to a temp file and moves it into place only once complete, so a cancelled
	/// or failed download never leaves a truncated model that later transcription would
	/// try to load.
	/// </summary>
	public Task EnsureReadyAsync(CancellationToken ct = default)
	{
		lock (_gate)
		{
			// Ready short-circuits without touching the lock-protected task.
			if (State == ModelDownloadState.Ready)
			{
				return Task.CompletedTask;
			}
			// The first caller's token governs the shared download; cancelling it cancels the
			// download for every waiting caller.
			return _downloadTask ??= RunDownloadAsync(ct);
		}
	}

	private async Task RunDownloadAsync(CancellationToken ct)
	{
		SetState(ModelDownloadState.Downloading);
		DownloadedBytes = 0;
		// Yield first, so that a failure before any real pause still ends after EnsureReadyAsync has
		// stored this task, and the finally below clears it.
		await Task.Yield();

		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_modelPath)!);
			var tempPath = _modelPath + ".part";
			using (var modelStream = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(Model, cancellationToken: ct).ConfigureAwait(false))
			await using (var fileStream = File.Create(tempPath))
			{
				const long progressStepBytes = 4L * 1024 * 1024;
				var buffer = new byte[1 << 20];
				int read;
				long reportedAt = 0;
				while ((read = await modelStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
				{
					await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
					DownloadedBytes += read;
					// Report progress in 4 MB steps rather than on every read.
					if (DownloadedBytes - reportedAt >= progressStepBytes)
					{
						reportedAt = DownloadedBytes;
						Changed?.Invoke(this, EventArgs.Empty);
					}
				}
			}

			// Renamed only after the stream ends, so _modelPath never holds a partial file.
			File.Move(tempPath, _modelPath, overwrite: true);
			SetState(ModelDownloadState.Ready);
		}
		catch (Exception) when (ct.IsCancellationRequested)
		{
			// Cancellation resets to NotDownloaded so the next call retries, whereas other errors
			// leave Failed.
			SetState(ModelDownloadState.NotDownloaded);
			throw;
		}
		catch (Exception)
		{
			SetState(ModelDownloadState.Failed);
			throw;
		}
		finally
		{
			lock (_gate)
			{
				// Cleared so that a later call after a failure starts a new download instead of
				// reusing the faulted task.
				_downloadTask = null;
			}
		}
	}

	/// <summary>
	/// The model file lives under LocalApplicationData\CYREZA\Models.
	/// </summary>
	private static string DefaultModelPath() => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"CYREZA",
		"Models",
		"ggml-base.bin");

	private void SetState(ModelDownloadState state)
	{
		State = state;
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
