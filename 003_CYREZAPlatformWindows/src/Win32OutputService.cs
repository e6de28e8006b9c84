using System.Runtime.InteropServices;
using CYREZA.Core.Output;
using CYREZA.Platform.Windows.Interop;

namespace CYREZA.Platform.Windows;

/// <summary>Delivers a transcript through the Windows clipboard, then, for paste mode, a Ctrl+V
/// sent with SendInput to the window that has the focus.</summary>
public sealed class Win32OutputService : IOutputService
{
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;

    // A message-only window owns the clipboard data: with no owner window, EmptyClipboard leaves
    // the clipboard ownerless and SetClipboardData fails.
    private readonly nint _clipboardOwner = NativeMethods.CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0,
        NativeMethods.HWND_MESSAGE, 0, 0, 0);

    public Task<OutputDeliveryResult> DeliverAsync(string text, OutputMode mode, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Everything is copied first, so a paste that does not land still leaves the text one
        // Ctrl+V away.
        CopyToClipboard(text);
        if (mode == OutputMode.ClipboardOnly)
            return Task.FromResult(new OutputDeliveryResult(OutputDeliveryKind.ClipboardOnly));

        if (NativeMethods.GetForegroundWindow() == 0)
            return Task.FromResult(new OutputDeliveryResult(OutputDeliveryKind.ClipboardFallback,
                "No window to paste into — copied to clipboard instead."));

        var inputs = new[]
        {
            Key(VK_CONTROL, keyUp: false),
            Key(VK_V, keyUp: false),
            Key(VK_V, keyUp: true),
            Key(VK_CONTROL, keyUp: true),
        };
        // SendInput inserts fewer events than asked when input is blocked, for example by a
        // window running as administrator.
        var sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
        return Task.FromResult(sent == inputs.Length
            ? new OutputDeliveryResult(OutputDeliveryKind.Pasted)
            : new OutputDeliveryResult(OutputDeliveryKind.ClipboardFallback,
                "Couldn't paste into this window — copied to clipboard instead."));
    }

    public void CopyToClipboard(string text)
    {
        // Another process can hold the clipboard for a moment (clipboard managers, RDP), so the
        // open is retried briefly before giving up.
        var opened = false;
        for (var attempt = 0; attempt < 10 && !(opened = NativeMethods.OpenClipboard(_clipboardOwner)); attempt++)
            Thread.Sleep(25);
        if (!opened)
            throw new InvalidOperationException("The clipboard is busy in another app. Please try again.");

        try
        {
            NativeMethods.EmptyClipboard();
            var bytes = (text.Length + 1) * sizeof(char);
            var memory = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)bytes);
            if (memory == 0)
                throw new InvalidOperationException("Couldn't allocate memory for the clipboard.");
            var target = NativeMethods.GlobalLock(memory);
            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            Marshal.WriteInt16(target, text.Length * sizeof(char), 0); // terminating NUL
            NativeMethods.GlobalUnlock(memory);
            // On success the clipboard owns the memory; on failure it is still ours to free.
            if (NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, memory) == 0)
            {
                NativeMethods.GlobalFree(memory);
                throw new InvalidOperationException("Couldn't write to the clipboard.");
            }
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    private static NativeMethods.INPUT Key(ushort virtualKey, bool keyUp) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT { wVk = virtualKey, dwFlags = keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0 },
        },
    };
}
