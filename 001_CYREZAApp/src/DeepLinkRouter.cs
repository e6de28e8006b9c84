using System.IO;

using Microsoft.UI.Dispatching;

namespace CYREZA.App;

/// <summary>
/// Parses and dispatches <c>cyreza-desktop:</c> deep-link URIs for the desktop app.
/// Holds any URI that arrives before the UI is subscribed so a cold-start
/// handoff is never lost.
/// </summary>
/// <remarks>
/// Two delivery paths reach it: <see cref="Program.Main"/> runs before the
/// <see cref="Microsoft.UI.Xaml.Application"/> exists and calls
/// <see cref="HandleUri"/>, so the token lands in <see cref="PendingToken"/>;
/// the UI subscribes to <see cref="TokenReceived"/> and drains the held token
/// through <see cref="TakePendingToken"/>.
/// </remarks>
public static class DeepLinkRouter
{
    private const string Scheme = "cyreza-desktop:";

    private static readonly string PendingFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CYREZA",
        "pending-deeplink.txt");

    /// <summary>Raised when a deep link carrying a token is accepted.</summary>
    public static event Action<string>? TokenReceived;

    /// <summary>The most recently accepted token, held until the UI subscribes.</summary>
    public static string? PendingToken { get; private set; }

    /// <summary>
    /// Pulls the first <c>cyreza-desktop:</c> argument out of process activation
    /// arguments, which may carry executable paths and other switches first.
    /// </summary>
    public static bool TryExtractFromArgs(string[] args, out string? uriString)
    {
        // Matching is case-insensitive and ordinal so a differently cased scheme from the shell
        // still matches.
        uriString = args.FirstOrDefault(a =>
            a.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase));
        return uriString is not null;
    }

    /// <summary>
    /// Stashes a deep-link URI on disk for the running primary instance to
    /// pick up when its <c>Activated</c> event fires.
    /// </summary>
    public static void StashForPrimaryInstance(string uriString)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingFilePath)!);
            File.WriteAllText(PendingFilePath, uriString);
        }
        catch (IOException)
        {
            // Best-effort: losing the link is recoverable, crashing the redirect is not.
        }
    }

    /// <summary>
    /// Picks up a deep-link URI stashed by the previous redirect and routes it
    /// through <see cref="HandleUri"/>. Deleting first keeps a link handled once
    /// even if processing throws.
    /// </summary>
    /// <returns><c>true</c> when a stashed link was found and handed off.</returns>
    public static bool ConsumeStashedActivation()
    {
        try
        {
            // Only one stash file exists, so two quick redirects can overwrite each other and
            // leave just the last link.
            if (!File.Exists(PendingFilePath))
            {
                return false;
            }

            var uriString = File.ReadAllText(PendingFilePath);
            // Deleting before routing means a throw inside HandleUri cannot make the same link
            // fire again on the next activation.
            File.Delete(PendingFilePath);
            HandleUri(uriString);
            return true;
        }
        catch (IOException)
        {
            // Unreadable stash; treat the activation as a plain reopen.
            return false;
        }
    }

    /// <summary>
    /// Validates the URI and hands its token to whoever is listening, or holds
    /// it when no listener exists yet.
    /// </summary>
    public static void HandleUri(string? uriString)
    {
        // A null, malformed, wrong-scheme or token-less URI is dropped silently, so a plain launch
        // with no link is a no-op.
        var token = ExtractToken(uriString);
        if (token is null)
        {
            return;
        }

        // With no subscriber yet the token is held; a later link before subscription overwrites
        // it, so only the newest token survives.
        if (TokenReceived is null)
        {
            PendingToken = token;
            return;
        }

        TokenReceived(token);
    }

    /// <summary>Returns and clears the held token.</summary>
    public static string? TakePendingToken()
    {
        // Reading then clearing keeps a held token from being delivered twice.
        var token = PendingToken;
        PendingToken = null;
        return token;
    }

    private static string? ExtractToken(string? uriString)
    {
        if (string.IsNullOrEmpty(uriString) || !Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // TryExtractFromArgs matches the scheme prefix only loosely, so the parsed scheme is
        // checked again here.
        if (!string.Equals(uri.Scheme, "cyreza-desktop", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // Only the first non-empty "token" query entry counts; duplicates after it are
            // ignored.
            foreach (var entry in new Windows.Foundation.WwwFormUrlDecoder(uri.Query))
            {
                if (entry.Name == "token" && !string.IsNullOrEmpty(entry.Value))
                {
                    return entry.Value;
                }
            }
        }
        catch (ArgumentException)
        {
            return null;
        }

        return null;
    }
}
