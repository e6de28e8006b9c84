using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYREZA.Core.Http;

namespace CYREZA.Core.Transcription;

/// <summary>
/// "Refine draft": POST /v2/transcript/refine sends a finished transcript and returns a
/// copy-edited version.
/// </summary>
public sealed class RefinementService
{
	private readonly HttpClient _http;

	public RefinementService(HttpClient httpClient)
	{
		_http = httpClient;
	}

	/// <summary>
	/// Returns the refined transcript, or the input unchanged when the server comes back
	/// empty, so the user keeps the draft rather than an empty note.
	/// </summary>
	public async Task<string> RefineAsync(string token, string transcript, string? language, CancellationToken ct = default)
	{
		// Sent as a JSON object with a "transcript" key and an optional "language" key.
		var body = new Dictionary<string, string> { ["transcript"] = transcript };
		if (!string.IsNullOrEmpty(language))
		{
			// Spoken-language hint, never a translation target.
			body["language"] = language;
		}

		using var request = new HttpRequestMessage(HttpMethod.Post, CloudHttpClientFactory.BaseAddress + "v2/transcript/refine")
		{
			Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"),
		};
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

		using var response = await _http.SendAsync(request, ct);
		var json = await response.Content.ReadAsStringAsync(ct);
		CloudHttpHelpers.ThrowIfUnsuccessful(response, json);

		// Whitespace-only output counts as empty and falls back to the original draft.
		var refined = CloudHttpHelpers.Deserialize<RefineEnvelope>(json)?.D?.Transcript.Trim();
		return string.IsNullOrEmpty(refined) ? transcript : refined;
	}

	private sealed class RefineEnvelope	{
		[JsonPropertyName("d")]
		public RefinePayload? D { get; set; }
	}

	private sealed class RefinePayload
	{
		[JsonPropertyName("transcript")]
		public string Transcript { get; set; } = "";
	}
}
