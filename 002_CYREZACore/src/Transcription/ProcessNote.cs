using System.Text.Json.Serialization;

namespace CYREZA.Core.Transcription;

/// <summary>
/// Wire types for the CYREZA cloud transcription flow (POST /v2/note/process-note →
/// [GET /v2/note/background-process →] GET /v2/note/{id}).
/// </summary>
internal sealed class ProcessNoteEnvelope
{
	/// <summary>
	/// Envelope around the payload; a missing "d" deserialises to null and the caller treats that
	/// as malformed.
	/// </summary>
	[JsonPropertyName("d")]
	public ProcessNotePayload? D { get; set; }
}

internal sealed class ProcessNotePayload
{
	/// <summary>server's id for this note row.</summary>
	[JsonPropertyName("noteId")]
	public string NoteId { get; set; } = "";

	/// <summary>true when the note is processed in the background and the caller should poll /v2/note/background-process.</summary>
	[JsonPropertyName("processInBackground")]
	public bool ProcessInBackground { get; set; }
}

internal sealed class NoteDetailEnvelope
{
	[JsonPropertyName("d")]
	public NoteDetailPayload? D { get; set; }
}

internal sealed class NoteDetailPayload
{
	/// <summary>
	/// The transcript: <c>recordings[].text</c> joined with a space.
	/// </summary>
	public string Transcript => string.Join(" ", Recordings.Select(r => r.Text));

	/// <summary>"success" | "in_progress" | "error".</summary>
	[JsonPropertyName("transcriptStatus")]
	public string TranscriptStatus { get; set; } = "";

	[JsonPropertyName("recordings")]
	public List<NoteRecording> Recordings { get; set; } = [];
}

internal sealed class NoteRecording
{
	[JsonPropertyName("text")]
	public string Text { get; set; } = "";
}

internal sealed class BackgroundProcessEnvelope
{
	/// <summary>Every note this account currently has in flight.</summary>
	[JsonPropertyName("d")]
	public List<BackgroundProcessEntry> D { get; set; } = [];
}

internal sealed class BackgroundProcessEntry
{
	[JsonPropertyName("noteId")]
	public string NoteId { get; set; } = "";

	/// <summary>"error" is treated as terminal.</summary>
	[JsonPropertyName("status")]
	public string Status { get; set; } = "";
}
