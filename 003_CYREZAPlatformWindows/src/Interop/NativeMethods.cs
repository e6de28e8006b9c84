/*
 * Declares the Win32 and GDI functions, constants and struct layouts that the Platform classes
 * call through P/Invoke. Every struct has a sequential or explicit layout, so its fields must keep
 * the native order and sizes; reordering or retyping one would shift what the OS reads or writes.
 * Imports marked SetLastError let a caller read the failure code with Marshal.GetLastWin32Error.
 * Handles come back as plain nint values, so releasing them falls to the caller, as AppIconCache
 * does in its finally block.
 */
using System.Runtime.InteropServices;

namespace CYREZA.Platform.Windows.Interop;

/// <summary>The Win32 entry points the Platform classes call, grouped by the class that uses
/// them. Everything here exists on Windows only.</summary>
internal static class NativeMethods
{
    // --- Windows and messages ---

    /// <summary>Parent that makes CreateWindowEx build a message-only window: no UI, but it
    /// receives WM_HOTKEY and can own the clipboard.</summary>
    internal static readonly nint HWND_MESSAGE = -3;
    /// <summary>
    /// The wParam of this message is the id given to RegisterHotKey, which Win32HotkeyManager
    /// switches on to pick the event to raise.
    /// </summary>
    internal const uint WM_HOTKEY = 0x0312;

    internal delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// CharSet.Unicode marshals the two class-name strings as UTF-16, matching the wide
    /// RegisterClassEx and CreateWindowEx imports below; cbSize must be set to this struct's
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

    /// <summary>
    /// SetLastError lets Win32HotkeyManager put the real error code in its exception when the
    /// window can't be created.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateWindowEx(int dwExStyle, string lpClassName, string? lpWindowName, int dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// With a null name this returns the running exe's module, which is passed as hInstance to both
    /// the class and the window so CreateWindowEx finds the registered class.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandle(string? lpModuleName);

    // --- Hotkeys (Win32HotkeyManager) ---

    internal const uint MOD_ALT = 0x0001;
    internal const uint MOD_CONTROL = 0x0002;
    internal const uint MOD_SHIFT = 0x0004;
    internal const uint MOD_WIN = 0x0008;
    /// <summary>Holding the combo down sends one WM_HOTKEY, not a stream of them.</summary>
    internal const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// LayoutKeyName shifts the resulting scan code left by 16, because GetKeyNameText reads the
    /// scan code from bits 16 to 23 of its lParam.
    /// </summary>
    internal const uint MAPVK_VK_TO_VSC = 0;

    /// <summary>
    /// Returns false when the combo is already registered, which is how Rebind knows to restore the
    /// previous combo.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    internal static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>
    /// Returns the number of characters written, or 0 on failure, in which case LayoutKeyName falls
    /// back to the hex key code.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetKeyNameText(int lParam, char[] lpString, int cchSize);

    // --- Clipboard and input (Win32OutputService) ---

    internal const uint CF_UNICODETEXT = 13;
    internal const uint GMEM_MOVEABLE = 0x0002;
    /// <summary>
    /// INPUT_KEYBOARD tells SendInput to read the ki member of the union; an event without
    /// KEYEVENTF_KEYUP is a key press.
    /// </summary>
    internal const uint INPUT_KEYBOARD = 1;
    internal const uint KEYEVENTF_KEYUP = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    internal struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>The mouse member is never used, but it is the union's largest member, and
    /// SendInput rejects a cbSize that is not the full INPUT size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool EmptyClipboard();

    /// <summary>
    /// On success the system takes ownership of hMem, so it must not be freed afterwards; only a
    /// failed call leaves the memory for GlobalFree.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalFree(nint hMem);

    /// <summary>
    /// Returns how many events were inserted; a count below nInputs means input was blocked.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    // --- Sound cues (Win32SoundCueService) ---

    internal const uint SND_ASYNC = 0x0001;
    internal const uint SND_NODEFAULT = 0x0002;
    internal const uint SND_ALIAS = 0x00010000;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    internal static extern bool PlaySound(string? pszSound, nint hmod, uint fdwSound);

    // --- Restart registration (ApplicationRestartRegistrar) ---

    internal const int RESTART_NO_CRASH = 1;
    internal const int RESTART_NO_HANG = 2;
    internal const int RESTART_NO_REBOOT = 8;

    /// <summary>
    /// The return value is an HRESULT; a null command line restarts the app without arguments.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern int RegisterApplicationRestart(string? pwzCommandline, int dwFlags);

    // --- Icons (AppIconCache) ---

    internal const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// The bool field marshals as a 4-byte Win32 BOOL by default, keeping the handle offsets right.
    /// GetIconInfo hands back new bitmaps in hbmMask and hbmColor that the caller must delete.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// Passing 0 for phiconSmall skips the small icons; the large icon that comes back must be
    /// freed with DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern uint ExtractIconEx(string lpszFile, int nIconIndex, out nint phiconLarge, nint phiconSmall, uint nIcons);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll")]
    internal static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// A zero window gives the screen's device context, which must be returned with ReleaseDC.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    internal static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>
    /// Returns the number of scan lines copied, or 0 on failure, which ReadBgra treats as no
    /// bitmap.
    /// </summary>
    [DllImport("gdi32.dll")]
    internal static extern int GetDIBits(nint hdc, nint hbm, uint start, uint cLines, byte[]? lpvBits, ref BITMAPINFOHEADER lpbmi, uint usage);

    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(nint hObject);
}
