using Microsoft.Win32;

namespace CYREZA.Platform.Windows;

/// <summary>cyreza-desktop:// registration, per-user and without a restart. Rewritten
/// on each start, because the command bakes in the exe path, which changes when
/// the app moves.</summary>
public static class UriProtocolRegistrar
{
    public const string Scheme = "cyreza-desktop";

    public static void EnsureRegistered()
    {
        try
        {
            // ProcessPath can be null for some hosts; the fallback assumes the standard exe name
            // beside the assemblies.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
                exe = Path.Combine(AppContext.BaseDirectory, "CYREZA.App.exe");

            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}")!;
            root.SetValue(string.Empty, "URL:Speech to Note Protocol");
            // An empty "URL Protocol" value is what marks the key as a URL scheme handler.
            root.SetValue("URL Protocol", string.Empty);

            using (var icon = root.CreateSubKey("DefaultIcon")!)
                icon.SetValue(string.Empty, $"\"{exe}\",0");

            using var command = root.CreateSubKey(@"shell\open\command")!;
            // %1 passes the full link as one quoted argument, and quoting the exe path handles
            // spaces in it.
            command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }
        catch
        {
            // Background housekeeping -- never crash startup.
        }
    }
}
