using System.Text.Json.Serialization;

namespace CYREZA.Core.Update;

/// <summary>
/// The <c>latest.json</c> document published next to the installer on
/// <c>https://downloads.example/windows/latest.json</c>.
/// A plain static file: the update feed needs no long-running server and no Speech to Note
/// account. Shape:
/// <code>
/// { "version": "1.0.1",
///   "release_notes": "…",
///   "published_at": "2026-07-09T00:00:00Z",
///   "download": { "url": "…/cyreza-setup-1.0.1.exe", "sha256": "…", "bytes": 80000000 } }
/// </code>
/// </summary>
public sealed class UpdateManifest
{
	/// <summary>
	/// Compared with the running build to decide between Available and UpToDate, so it must be a
	/// version string that comparison understands; empty when the feed omits it.
	/// </summary>
	[JsonPropertyName("version")] public string Version { get; set; } = "";
	[JsonPropertyName("release_notes")] public string? ReleaseNotes { get; set; }
	[JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; set; }
	[JsonPropertyName("download")] public UpdateManifestDownload Download { get; set; } = new();
}

public sealed class UpdateManifestDownload
{
	[JsonPropertyName("url")] public string Url { get; set; } = "";
	/// <summary>
	/// Compared case-insensitively against the lowercase hex digest of the downloaded file; an
	/// empty value can never match a real digest, so the download fails.
	/// </summary>
	[JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
	[JsonPropertyName("bytes")] public long Bytes { get; set; }
}
