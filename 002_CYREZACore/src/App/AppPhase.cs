namespace CYREZA.Core.App;

/// <summary>
/// Phases of one dictation cycle; Idle, Done, Cancelled and Error are the ones a new recording may
/// start from.
/// </summary>
public enum AppPhaseKind
{
    Idle,
    Recording,
    Uploading,
    Transcribing,
    Refining,
    Done,
    Cancelled,
    Error,
}

/// <summary>
/// Per-kind diagnostic text. Static helpers <see cref="Error"/> and <see cref="Done"/> make
/// the dominant call sites read naturally:
/// <code>
/// phase = AppPhase.Uploading;
/// phase = AppPhase.Error("Upload failed.");
/// phase = AppPhase.Done("Pasted to clipboard");
/// </code>
/// </summary>
public readonly record struct AppPhase(AppPhaseKind Kind, string? Message = null)
{
    /// <summary>
    /// Message-free phases are shared instances; Done and Error carry text, so they are built
    /// through the factory methods.
    /// </summary>
    public static readonly AppPhase Idle = new(AppPhaseKind.Idle);
    public static readonly AppPhase Recording = new(AppPhaseKind.Recording);
    public static readonly AppPhase Uploading = new(AppPhaseKind.Uploading);
    public static readonly AppPhase Transcribing = new(AppPhaseKind.Transcribing);
    public static readonly AppPhase Refining = new(AppPhaseKind.Refining);
    public static readonly AppPhase Cancelled = new(AppPhaseKind.Cancelled);

    public static AppPhase Error(string message) => new(AppPhaseKind.Error, message);
    public static AppPhase Done(string message) => new(AppPhaseKind.Done, message);

    /// <summary>
    /// Record equality compares Message too, so testing Kind is the way to ask "is this an error"
    /// regardless of text.
    /// </summary>
    public bool IsIdle => Kind == AppPhaseKind.Idle;
    public bool IsError => Kind == AppPhaseKind.Error;

    /// <summary>
    /// Whether a new recording may start from this phase.
    /// </summary>
    public bool CanStartRecording => Kind is
        AppPhaseKind.Idle or
        AppPhaseKind.Done or
        AppPhaseKind.Cancelled or
        AppPhaseKind.Error;
}
