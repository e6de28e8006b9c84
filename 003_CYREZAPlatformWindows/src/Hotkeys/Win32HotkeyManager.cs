using System.Runtime.InteropServices;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Settings;
using CYREZA.Platform.Windows.Interop;

namespace CYREZA.Platform.Windows.Hotkeys;

/// <summary>Global hotkeys through RegisterHotKey on a message-only window. The window belongs to
/// the thread that creates this manager (the UI thread, through DI), so that thread's message
/// loop delivers WM_HOTKEY here and the events are raised on it.</summary>
public sealed class Win32HotkeyManager : IHotkeyManager
{
    private const int StartId = 1;
    private const int StopId = 2;
    private const int CancelId = 3;
    private const uint VK_ESCAPE = 0x1B;
    private const uint VK_SPACE = 0x20;
    private const string WindowClass = "CYREZA.HotkeyWindow";

    private static readonly HotkeyCombo DefaultStart = new(NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, VK_SPACE);

    private readonly ISettingsStore _settings;
    // Held in a field so the delegate the window class points at is never collected.
    private readonly NativeMethods.WndProc _wndProc;
    private readonly nint _hwnd;
    private HotkeyCombo? _start = DefaultStart;
    private HotkeyCombo? _stop;
    private bool _registered;
    private bool _cancelArmed;

    public Win32HotkeyManager(ISettingsStore settings)
    {
        _settings = settings;
        _wndProc = OnMessage;
        var instance = NativeMethods.GetModuleHandle(null);
        var windowClass = new NativeMethods.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = instance,
            lpszClassName = WindowClass,
        };
        NativeMethods.RegisterClassEx(ref windowClass);
        _hwnd = NativeMethods.CreateWindowEx(0, WindowClass, null, 0, 0, 0, 0, 0,
            NativeMethods.HWND_MESSAGE, 0, instance, 0);
        if (_hwnd == 0)
            throw new InvalidOperationException($"Couldn't create the hotkey window (error {Marshal.GetLastWin32Error()}).");
    }

    public event EventHandler? ToggleRequested;
    public event EventHandler StartRequested = delegate { };
    public event EventHandler StopRequested = delegate { };
    public event EventHandler? CancelRequested;

    public string DefaultComboDisplay => FormatCombo(DefaultStart.Modifiers, DefaultStart.VirtualKey);

    public void Register()
    {
        // AttachHotkeys runs on every account change; a second Register would be refused as a
        // duplicate id, so the slots are registered once until Unregister.
        if (_registered)
            return;
        _registered = true;
        if (_start is not null)
            TryRegister(StartId, _start);
        if (_stop is not null)
            TryRegister(StopId, _stop);
    }

    public void Unregister()
    {
        _registered = false;
        NativeMethods.UnregisterHotKey(_hwnd, StartId);
        NativeMethods.UnregisterHotKey(_hwnd, StopId);
    }

    public void ArmCancelHotkey()
    {
        if (_cancelArmed)
            return;
        // Esc is taken from every other app while armed, so it is armed only while a dictation
        // can be cancelled.
        _cancelArmed = TryRegister(CancelId, new HotkeyCombo(0, VK_ESCAPE));
    }

    public void DisarmCancelHotkey()
    {
        if (!_cancelArmed)
            return;
        _cancelArmed = false;
        NativeMethods.UnregisterHotKey(_hwnd, CancelId);
    }

    public bool SetStartHotkey(uint modifiers, uint virtualKey) =>
        Rebind(StartId, ref _start, new HotkeyCombo(modifiers, virtualKey));

    public void ClearStartHotkey() => Rebind(StartId, ref _start, DefaultStart);

    public bool SetStopHotkey(uint modifiers, uint virtualKey) =>
        Rebind(StopId, ref _stop, new HotkeyCombo(modifiers, virtualKey));

    public void ClearStopHotkey() => Rebind(StopId, ref _stop, null);

    public uint GetCurrentModifiers()
    {
        // The high bit of GetKeyState is set while the key is down.
        static bool Down(int vk) => NativeMethods.GetKeyState(vk) < 0;
        uint modifiers = 0;
        if (Down(0x11)) modifiers |= NativeMethods.MOD_CONTROL; // VK_CONTROL
        if (Down(0x12)) modifiers |= NativeMethods.MOD_ALT; // VK_MENU
        if (Down(0x10)) modifiers |= NativeMethods.MOD_SHIFT; // VK_SHIFT
        if (Down(0x5B) || Down(0x5C)) modifiers |= NativeMethods.MOD_WIN; // VK_LWIN, VK_RWIN
        return modifiers;
    }

    public string FormatCombo(uint modifiers, uint virtualKey)
    {
        var parts = new List<string>();
        if ((modifiers & NativeMethods.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((modifiers & NativeMethods.MOD_ALT) != 0) parts.Add("Alt");
        if ((modifiers & NativeMethods.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((modifiers & NativeMethods.MOD_WIN) != 0) parts.Add("Win");
        parts.Add(KeyName(virtualKey));
        return string.Join(" + ", parts);
    }

    private static string KeyName(uint vk) => vk switch
    {
        VK_SPACE => "Space",
        VK_ESCAPE => "Esc",
        0x0D => "Enter",
        0x09 => "Tab",
        0x08 => "Backspace",
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        _ => LayoutKeyName(vk),
    };

    /// <summary>Punctuation and other keys are named as the keyboard layout names them.</summary>
    private static string LayoutKeyName(uint vk)
    {
        var scanCode = NativeMethods.MapVirtualKey(vk, NativeMethods.MAPVK_VK_TO_VSC);
        var buffer = new char[64];
        var length = scanCode == 0 ? 0 : NativeMethods.GetKeyNameText((int)(scanCode << 16), buffer, buffer.Length);
        return length > 0 ? new string(buffer, 0, length) : $"0x{vk:X2}";
    }

    /// <summary>Moves a slot to a new combo (or none). While the hotkeys are not registered the
    /// combo is only stored, for Register to use. When RegisterHotKey refuses the new combo (it is
    /// taken), the previous one is registered again, kept, and false is returned.</summary>
    private bool Rebind(int id, ref HotkeyCombo? slot, HotkeyCombo? next)
    {
        if (_registered)
        {
            NativeMethods.UnregisterHotKey(_hwnd, id);
            if (next is not null && !TryRegister(id, next))
            {
                if (slot is not null)
                    TryRegister(id, slot);
                return false;
            }
        }
        slot = next;
        return true;
    }

    private bool TryRegister(int id, HotkeyCombo combo) =>
        NativeMethods.RegisterHotKey(_hwnd, id, combo.Modifiers | NativeMethods.MOD_NOREPEAT, combo.VirtualKey);

    private nint OnMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg != NativeMethods.WM_HOTKEY)
            return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);

        // Read when the key fires, so a trigger style changed in Settings applies at once.
        var twoShortcuts = _settings.Get("triggerStyle", TriggerStyle.OneShortcut) == TriggerStyle.TwoShortcuts;
        switch ((int)wParam)
        {
            case StartId when twoShortcuts:
                StartRequested(this, EventArgs.Empty);
                break;
            case StartId:
                ToggleRequested?.Invoke(this, EventArgs.Empty);
                break;
            case StopId when twoShortcuts:
                StopRequested(this, EventArgs.Empty);
                break;
            case CancelId:
                CancelRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
        return 0;
    }
}
