namespace CYREZA.Core.Account;

/// <summary>
/// Launches the user's default browser to the OAuth landing URL. Implemented in the
/// Windows shell; tests can plug in a fake that captures the URL.
/// </summary>
public interface IOAuthLauncher
{
    /// <summary>
    /// Called with CloudApiEndpoints.OAuthLandingUrl when sign-in begins.
    /// </summary>
    void OpenBrowser(string url);
}
