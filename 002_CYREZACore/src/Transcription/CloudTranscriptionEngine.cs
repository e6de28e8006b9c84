/*
 * Turns a recorded audio file into text through the cloud note API. It uploads the file to
 * process-note, and if the server queues the work it polls the background-process list until the
 * note leaves it. It then fetches the note detail and returns its transcript. The bearer token is
 * read once per call and reused for all three requests, which share the same headers through
 * ApplyHeaders.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYREZA.Core.Account;
using CYREZA.Core.Http;

namespace CYREZA.Core.Transcription;

/// <summary>
/// Cloud transcription: POST /v2/note/process-note with the audio chunk as <c>file</c> +
/// <c>via=recording</c>, poll /v2/note/background-process for anything queued server-side,
/// then fetch the transcript from the note detail endpoint.
/// </summary>
public sealed class CloudTranscriptionEngine : ITranscriptionEngine
{
	private readonly HttpClient _http;
	private readonly IAuthTokenProvider _tokens;

	public CloudTranscriptionEngine(HttpClient httpClient, IAuthTokenProvider tokenProvider)
	{
		_http = httpClient;
		_tokens = tokenProvider;
	}

	public async Task<string> TranscribeAsync(string audioFilePath, string language, bool preConverted = false, CancellationToken ct = default)
	{
		// A null or empty token stops the call before any file is read or uploaded.
		var token = _tokens.CurrentToken;
		if (string.IsNullOrEmpty(token))
		{
			throw new CloudApiException("Not signed in. Speech to Note needs an account to transcribe online.");
		}

		// The returned noteId is the key for both the polling loop and the final detail fetch.
		var (noteId, processInBackground) = await ProcessNoteAsync(token, audioFilePath, language, preConverted, ct);
		if (processInBackground)
		{
			// Polling runs only when the server reports queued work; otherwise the detail is
			// fetched at once.
			await PollUntilNoLongerInFlightAsync(token, noteId, ct);
		}

		var detail = await GetNoteAsync(token, noteId, ct);
		// Only "error" is rejected, so any other status returns the joined transcript. For
		// example, recordings "Hello" and "world" give "Hello world", and no recordings give "".
		if (detail.TranscriptStatus == "error")
		{
			throw new CloudApiException("Transcription failed on the server.");
		}

		return detail.Transcript;
	}

	private async Task<(string noteId, bool processInBackground)> ProcessNoteAsync(string token, string filePath, string language, bool preConverted, CancellationToken ct)
	{
		using var form = new MultipartFormDataContent { { new StringContent("recording"), "via" } };
		// An empty language or "auto" omits transcriptLanguage entirely.
		if (!string.IsNullOrEmpty(language) && language != "auto")
		{
			// Pins the spoken language; omitting it lets the server auto-detect.
			form.Add(new StringContent(language), "transcriptLanguage");
		}
		if (preConverted)
		{
			// The caller already converted the chunk before upload.
			form.Add(new StringContent("true"), "preConverted");
		}
		// The whole chunk is loaded into memory before the request is built.
		var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, ct));
		// The MIME type comes from the extension, compared case-insensitively: "clip.M4A" becomes
		// "m4a", which maps to "audio/mp4".
		fileContent.Headers.ContentType = new MediaTypeHeaderValue(MimeTypeFor(filePath));
		form.Add(fileContent, "file", Path.GetFileName(filePath));

		using var request = new HttpRequestMessage(HttpMethod.Post, CloudHttpClientFactory.BaseAddress + "v2/note/process-note") { Content = form };
		ApplyHeaders(request, token);

		using var response = await _http.SendAsync(request, ct);
		// The body is read before the status check so a failure can report what the server sent.
		var json = await response.Content.ReadAsStringAsync(ct);
		CloudHttpHelpers.ThrowIfUnsuccessful(response, json);

		// A response without "d" throws, with a preview of the raw body in the message.
		var payload = CloudHttpHelpers.Deserialize<ProcessNoteEnvelope>(json).D
			?? throw new CloudApiException($"Malformed process-note response: {CloudHttpHelpers.Preview(json)}");
		return (payload.NoteId, payload.ProcessInBackground);
	}

	private async Task PollUntilNoLongerInFlightAsync(string token, string noteId, CancellationToken ct)
	{
		// Every 5 s, look this note up in the in-flight list until it is gone or has failed.
		while (true)
		{
			// Waiting happens before each lookup, so the first check comes 5 s after upload;
			// cancelling ct ends the wait by throwing.
			await Task.Delay(TimeSpan.FromSeconds(5), ct);
			var entries = await GetBackgroundProcessesAsync(token, ct);
			// The loop has no attempt limit and ends only when the entry disappears, reports
			// "error", or ct is cancelled.
			var entry = entries.Find(e => e.NoteId == noteId);
			if (entry is null)
			{
				return;
			}
			if (entry.Status == "error")
			{
				throw new CloudApiException("Background transcription failed.");
			}
		}
	}

	private async Task<List<BackgroundProcessEntry>> GetBackgroundProcessesAsync(string token, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, CloudHttpClientFactory.BaseAddress + "v2/note/background-process");
		ApplyHeaders(request, token);

		using var response = await _http.SendAsync(request, ct);
		var json = await response.Content.ReadAsStringAsync(ct);
		CloudHttpHelpers.ThrowIfUnsuccessful(response, json);
		// A null envelope or missing "d" yields an empty list, which the poll loop treats as
		// finished.
		return CloudHttpHelpers.Deserialize<BackgroundProcessEnvelope>(json)?.D ?? [];
	}

	private async Task<NoteDetailPayload> GetNoteAsync(string token, string noteId, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, CloudHttpClientFactory.BaseAddress + $"v2/note/{noteId}");
		ApplyHeaders(request, token);

		using var response = await _http.SendAsync(request, ct);
		var json = await response.Content.ReadAsStringAsync(ct);
		CloudHttpHelpers.ThrowIfUnsuccessful(response, json);
		return CloudHttpHelpers.Deserialize<NoteDetailEnvelope>(json).D
			?? throw new CloudApiException($"Malformed note-detail response: {CloudHttpHelpers.Preview(json)}");
	}

	private static void ApplyHeaders(HttpRequestMessage request, string token)
	{
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		request.Headers.Add("platform", "windows");
	}

	/// <summary>
	/// A missing or unrecognised extension falls back to "application/octet-stream".
	/// </summary>
	private static string MimeTypeFor(string filePath) => Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant() switch
	{
		"m4a" or "aac" => "audio/mp4",
		"wav" => "audio/wav",
		"mp3" => "audio/mpeg",
		"flac" => "audio/flac",
		"oga" or "ogg" => "audio/ogg",
		_ => "application/octet-stream",
	};
}
