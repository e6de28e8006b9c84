namespace CYREZA.Core.Hotkeys;

/// <summary>
/// Global hotkey contract with a start slot and a stop slot.
/// Cancel is an extra hotkey that is armed and disarmed on demand.
/// </summary>
public interface IHotkeyManager
{
    /// <summary>Display string for the default primary combo, e.g. "Ctrl + Alt + Space".</summary>
    string DefaultComboDisplay { get; }

    /// <summary>
    /// Register and Unregister cover the start and stop slots; cancel is armed separately.
    /// </summary>
    void Register();
    void Unregister();

    /// <summary>
    /// Cancel is meant to be armed only while it can do something, so it does not take the combo
    /// the rest of the time.
    /// </summary>
    void ArmCancelHotkey();
    void DisarmCancelHotkey();

    /// <summary>
    /// Binds a modifier+virtualKey combo to the start slot. Returns false on
    /// conflict.
    /// </summary>
    bool SetStartHotkey(uint modifiers, uint virtualKey);

    /// <summary>Restore the start slot to the shared default.</summary>
    void ClearStartHotkey();

    /// <summary>
    /// Stop slot, used in two-shortcut mode; returns false on conflict like SetStartHotkey.
    /// </summary>
    bool SetStopHotkey(uint modifiers, uint virtualKey);
    void ClearStopHotkey();

    /// <summary>
    /// Snapshot of currently-held modifier keys, used by the hotkey capture UI
    /// to render the in-progress combo before a key is pressed.
    /// </summary>
    uint GetCurrentModifiers();

    /// <summary>Display string for an arbitrary combo, e.g. for the settings UI.</summary>
    string FormatCombo(uint modifiers, uint virtualKey);

    /// <summary>Raised after a matching shortcut slot fires.</summary>
    event EventHandler? ToggleRequested;
    /// <summary>
    /// Start and stop events are non-nullable, unlike toggle and cancel.
    /// </summary>
    event EventHandler StartRequested;
    event EventHandler StopRequested;

    event EventHandler? CancelRequested;
}

/// <summary>Single-shortcut mode vs two-shortcut mode.</summary>
public enum TriggerStyle
{
    /// <summary>
    /// OneShortcut toggles with a single combo; TwoShortcuts uses separate start and stop.
    /// </summary>
    OneShortcut,
    TwoShortcuts,
}
