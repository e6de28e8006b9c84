namespace CYREZA.Core.Output
{
    // Outcome label for delivering transcribed text to the active app. "Clipboard" here is
    // honest user-facing language, not an internal smell — the app already exposes a
    // clipboard option and copies everything to the clipboard first.
    public readonly record struct OutputDeliveryResult(OutputDeliveryKind Kind, string? Reason = null);
}
