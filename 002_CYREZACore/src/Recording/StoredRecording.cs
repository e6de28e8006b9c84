namespace CYREZA.Core.Recording;

/// <summary>A recording as it is persisted: its transcript and the facts captured about it.</summary>
public sealed class StoredRecording
{
    public required Guid Id { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Null until a length is known.
    /// </summary>
    public TimeSpan? Duration { get; set; }
    public required RecordingSource Source { get; init; }
    public long FileSize { get; set; }
    public DeliveryDestination DeliveredTo { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// Null when the engine was not captured; such notes count as unknown in the daily split.
    /// </summary>
    public bool? WasOnline { get; set; }
    public bool? WasRefined { get; set; }

    /// <remarks>The transcript kept before refinement, when refinement changed it.</remarks>
    public string? RawTranscript { get; set; }

    /// <summary>True when the recording has its audio on disk.</summary>
    /// <example>FileName = "7f…wav" → true; FileName empty → false (text-only recording).</example>
    public bool HasAudio => FileName.Length > 0;

    /// <remarks>Empty when the recording is text-only.</remarks>
    public string FileName { get; set; } = "";

    /// <summary>
    /// New recordings start as awaiting; the transcript, note id or error travel inside the status
    /// rather than on this class.
    /// </summary>
    public RecordingStatus Status { get; set; } = RecordingStatus.Awaiting;
}
