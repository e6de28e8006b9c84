using System.Diagnostics;
using CYREZA.Core.Account;

namespace CYREZA.Platform.Windows;

/// <summary>Opens sign-in and pricing pages in the user's default browser.</summary>
public sealed class Win32OAuthLauncher : IOAuthLauncher
{
    // Shell execute hands an http(s) URL to whichever browser is registered for it.
    public void OpenBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
