namespace CYREZA.Core.Output;

/// <summary>
/// Output orchestration.
/// </summary>
public interface IOutputService
{
    /// <summary>
    /// Delivers <paramref name="text"/> per <paramref name="mode"/>: pastes into the previously focused
    /// app, or copies to the system clipboard.
    /// </summary>
    Task<OutputDeliveryResult> DeliverAsync(string text, OutputMode mode, CancellationToken ct = default);

    /// <summary>
    /// Direct clipboard write.
    /// </summary>
    void CopyToClipboard(string text);
}

/// <summary>
/// Where the transcript should be delivered after recording stops.
///
/// <c>PasteAtCursor</c> pastes at the cursor in the previously focused app.
/// <c>ClipboardOnly</c> just writes to the clipboard — for users who'd rather
/// review and paste themselves.
/// </summary>
public enum OutputMode
{
    /// <summary>
    /// PasteAtCursor may end as ClipboardFallback when the paste cannot be made.
    /// </summary>
    PasteAtCursor,
    ClipboardOnly,
}

public enum OutputDeliveryKind
{
    /// <summary>
    /// ClipboardFallback means paste was requested but only the clipboard write happened.
    /// </summary>
    Pasted,
    ClipboardOnly,
    ClipboardFallback,
}
