using System.Diagnostics;
using CYREZA.Platform.Windows.Interop;
using CYREZA.Core.Recording;

namespace CYREZA.Platform.Windows;

/// <summary>Resolves the app behind the foreground window, so a dictation can be
/// delivered straight into it. Returns null when the foreground window belongs to
/// this process or its owner cannot be queried.</summary>
public sealed class ForegroundDeliveryDestinationProvider : IDeliveryDestinationProvider
{
    public DeliveryDestination? SnapshotForegroundApp()
    {
        // There may be no foreground window, for example while focus is changing.
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
            return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        // Skipping our own process keeps text from being delivered back into this app's own
        // window.
        if (pid == 0 || pid == Environment.ProcessId)
            return null;

        try
        {
            using var process = Process.GetProcessById((int)pid);
            var name = process.ProcessName;
            string? exePath = null;
            // MainModule can throw for elevated or protected processes; the name alone is still
            // enough to return a destination.
            try { exePath = process.MainModule?.FileName; } catch (Exception) { }
            // The file description, such as a product title, is preferred over the bare process
            // name when present.
            var displayName = FriendlyName(exePath) ?? name;
            if (exePath is not null)
                AppIconCache.CacheIfNeeded(name, exePath);
            return new DeliveryDestination(name, displayName, exePath);
        }
        catch (ArgumentException)
        {
            return null; // process exited between lookup and query
        }
        catch (InvalidOperationException)
        {
            // Thrown when the process has exited before its properties are read.
            return null;
        }
    }

    private static string? FriendlyName(string? exePath)
    {
        if (exePath is null) return null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            return string.IsNullOrWhiteSpace(info.FileDescription) ? null : info.FileDescription;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
