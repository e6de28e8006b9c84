namespace CYREZA.Core.Recording;

/// <summary>
/// Pipeline stage of an individual recording.
/// </summary>
public enum RecordingStatusKind
{
    /// <summary>Captured but not yet sent (offline) or actively being sent (online).</summary>
    Awaiting,

    /// <summary>Server accepted it; transcription / refinement is in flight.</summary>
    Processing,

    /// <summary>Server returned a final transcript (or refined variant).</summary>
    Succeeded,

    /// <summary>Server (or local offline pipeline) reported a terminal error for this row.</summary>
    Failed,
}
