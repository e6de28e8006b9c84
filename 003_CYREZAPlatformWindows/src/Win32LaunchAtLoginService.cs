using Microsoft.Win32;
using CYREZA.Core.Settings;

namespace CYREZA.Platform.Windows;

/// <summary>Launch at sign-in through the per-user Run key, so no elevation is needed.</summary>
public sealed class Win32LaunchAtLoginService : ILaunchAtLoginService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CYREZA";

    /// <summary>Read from the registry each time, so a change made in Task Manager's Startup
    /// page shows.</summary>
    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            exe = Path.Combine(AppContext.BaseDirectory, "CYREZA.App.exe");
        // Quoted, as the URI command is, so a path with spaces starts the right file.
        key.SetValue(ValueName, $"\"{exe}\"");
    }
}
