using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using CYREZA.Core.App;
using CYREZA.Core.Http;
using CYREZA.Core.Settings;

namespace CYREZA.Core.Update;

/// <summary>
/// Self-updater: polls <c>latest.json</c> once at launch and then once a day, and on
/// demand downloads the published installer, verifying its SHA-256 before it can be
/// launched silently. No Speech to Note account is involved: the feed and installer are
/// served from a public endpoint, so the app's bearer token is never sent.
/// </summary>
public sealed class UpdateService
{
	/// <summary>
	/// 4 MB expressed in bytes, the minimum growth between two progress notifications during a
	/// download.
	/// </summary>
	private const long ProgressStepBytes = 4L * 1024 * 1024;

	private readonly HttpClient _http;
	private readonly ISettingsStore _settings;
	private readonly Lock _gate;
	private Task? _checkTask;
	private Timer? _periodicTimer;

	public event EventHandler? Changed;

	public UpdateState State { get; private set; } = UpdateState.Idle;
	public UpdateManifest? Available { get; private set; }
	public long DownloadedBytes { get; private set; }
	/// <summary>Path of the verified installer, set once <see cref="UpdateState.ReadyToInstall"/> is reached.</summary>
	public string? InstallerPath { get; private set; }
	public string? LastError { get; private set; }

	public UpdateService(HttpClient http, ISettingsStore settings)
	{
		_http = http;
		_settings = settings;
		_gate = new Lock();
	}

	/// <summary>Kicks off the initial check and the daily poll.</summary>
	public void Start()
	{
		// Immediately, then every 24 h.
		_ = CheckForUpdatesAsync(userInitiated: false);
		_periodicTimer = new Timer(
			_ => _ = CheckForUpdatesAsync(userInitiated: false),
			null,
			TimeSpan.FromDays(1),
			TimeSpan.FromDays(1));
	}

	/// <summary>
	/// "Check for Updates": reads the static <c>latest.json</c> feed and compares its
	/// <c>version</c> against the running build. Concurrent calls share one in-flight check;
	/// the automatic path honours the <c>checkForUpdatesAutomatically</c> setting (default
	/// on), the user-initiated one always runs. <c>lastUpdateCheckAt</c> records every
	/// completed check.
	/// </summary>
	public Task CheckForUpdatesAsync(bool userInitiated, CancellationToken ct = default)
	{
		lock (_gate)
		{
			// Reuses the in-flight check if there is one, so a second caller's userInitiated flag
			// and token are ignored while the first runs.
			var task = _checkTask ??= RunCheckAsync(userInitiated, ct);
			// A check that finished synchronously has already run its finally block, so the slot
			// is cleared here as well.
			if (task.IsCompleted)
			{
				_checkTask = null;
			}
			return task;
		}
	}

	private async Task RunCheckAsync(bool userInitiated, CancellationToken ct)
	{
		try
		{
			// Automatic checks stop here when the user has turned them off, leaving State and
			// lastUpdateCheckAt untouched.
			if (!userInitiated && !_settings.Get("checkForUpdatesAutomatically", true))
			{
				return;
			}

			SetState(UpdateState.Checking);
			var manifest = CloudHttpHelpers.Deserialize<UpdateManifest>(await _http.GetStringAsync("https://downloads.example/windows/latest.json", ct).ConfigureAwait(false));
			// Kept even when not newer, so the UI can show the feed's notes either way.
			Available = manifest;
			SetState(AppVersion.IsNewer(manifest.Version, AppVersion.Current) ? UpdateState.Available : UpdateState.UpToDate);
			_settings.Set("lastUpdateCheckAt", DateTimeOffset.UtcNow);
		}
		catch (Exception ex)
		{
			// Failures, including cancellation, are recorded as state rather than thrown, so the
			// fire-and-forget callers in Start never observe an exception.
			LastError = ex.Message;
			SetState(UpdateState.Failed);
		}
		finally
		{
			lock (_gate)
			{
				_checkTask = null;
			}
		}
	}

	/// <summary>
	/// Downloads the update package to a temp file and verifies it against the manifest's
	/// SHA-256 before returning. If the hash doesn't match, the file is deleted and the
	/// state flips to Failed.
	/// </summary>
	public async Task DownloadAndVerifyAsync(CancellationToken ct = default)
	{
		var manifest = Available;
		if (manifest is null)
		{
			return;
		}

		SetState(UpdateState.Downloading);
		DownloadedBytes = 0;

		var updatesDir = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"CYREZA", "Updates");
		Directory.CreateDirectory(updatesDir);
		// Named after the manifest version, so a re-download of the same version replaces the
		// earlier file.
		var finalPath = Path.Combine(updatesDir, $"cyreza-setup-{manifest.Version}.exe");
		// The download goes to a .part file and is only renamed once the hash matches, so
		// finalPath never holds an unverified installer.
		var tempPath = finalPath + ".part";

		try
		{
			long reportedAt = 0;
			using (var response = await _http.GetAsync(manifest.Download.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
			{
				response.EnsureSuccessStatusCode();
				await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
				await using var dest = File.Create(tempPath);
				var buffer = new byte[1 << 20];
				int read;
				while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
				{
					await dest.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
					DownloadedBytes += read;
					// Raising Changed per chunk would flood the dispatcher; report in 4 MB steps.
					if (DownloadedBytes - reportedAt >= ProgressStepBytes)
					{
						reportedAt = DownloadedBytes;
						Changed?.Invoke(this, EventArgs.Empty);
					}
				}
			}

			SetState(UpdateState.Verifying);
			string hash;
			await using (var fs = File.OpenRead(tempPath))
			{
				// Hashing runs on a fresh handle after the write stream is disposed, so every
				// buffered byte is included.
				hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
			}
			if (!string.Equals(hash, manifest.Download.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				File.Delete(tempPath);
				throw new InvalidOperationException("Downloaded installer failed its integrity check.");
			}

			// Overwrites any leftover installer with the same version from an earlier attempt.
			File.Move(tempPath, finalPath, overwrite: true);
			InstallerPath = finalPath;
			SetState(UpdateState.ReadyToInstall);
		}
		catch (Exception) when (ct.IsCancellationRequested)
		{
			// Cancellation returns to Idle and propagates, unlike other failures, which are
			// swallowed into Failed.
			SetState(UpdateState.Idle);
			throw;
		}
		catch (Exception ex)
		{
			LastError = ex.Message;
			SetState(UpdateState.Failed);
		}
	}

	/// <summary>
	/// Launches the installer silently so it replaces this build and relaunches CYREZA. The
	/// caller is responsible for exiting the app afterwards.
	/// </summary>
	public void LaunchInstaller()
	{
		var path = InstallerPath;
		if (path is null)
		{
			return;
		}

		Process.Start(new ProcessStartInfo
		{
			FileName = path,
			Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
			UseShellExecute = true,
			WorkingDirectory = Path.GetDirectoryName(path)!,
		});
	}

	/// <summary>
	/// Changed is raised on whichever thread changed the state, often a thread-pool thread.
	/// </summary>
	private void SetState(UpdateState state)
	{
		State = state;
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
