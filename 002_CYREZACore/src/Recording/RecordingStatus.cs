namespace CYREZA.Core.Recording;

/// <summary>The lifecycle state of a recording after capture.</summary>
public enum RecordingStatusKind
{
    /// <summary>Waiting to be transcribed.</summary>
    Awaiting,

    /// <summary>Transcription is in flight.</summary>
    Processing,

    /// <summary>Transcription finished with a transcript.</summary>
    Succeeded,

    /// <summary>Transcription did not produce a transcript.</summary>
    Failed
}

/// <summary>
/// Lifecycle status of a recording.
/// <example>A transcribed recording carries its transcript.</example>
/// </summary>
public readonly record struct RecordingStatus(
    RecordingStatusKind Kind,
    string? Transcript = null,
    string? NoteId = null,
    string? Error = null)
{
    /// <summary>Waiting to be transcribed.</summary>
    public static readonly RecordingStatus Awaiting = new(RecordingStatusKind.Awaiting);

    /// <summary>Transcription in flight for the given note.</summary>
    public static RecordingStatus Processing(string noteId) => new(RecordingStatusKind.Processing, NoteId: noteId);

    /// <summary>Transcription finished with a transcript.</summary>
    public static RecordingStatus Succeeded(string transcript) => new(RecordingStatusKind.Succeeded, Transcript: transcript);

    /// <summary>Transcription failed, and why.</summary>
    public static RecordingStatus Failed(string error) => new(RecordingStatusKind.Failed, Error: error);
}
