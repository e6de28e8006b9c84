namespace CYREZA.Core.Hotkeys
{
    // A RegisterHotKey-style combination: modifier flags (MOD_*) plus a virtual-key code.
    public sealed record HotkeyCombo(uint Modifiers, uint VirtualKey);
}
