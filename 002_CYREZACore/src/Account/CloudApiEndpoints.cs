namespace CYREZA.Core.Account;

/// <summary>
/// Cloud URL constants.
/// </summary>
public static class CloudApiEndpoints
{
    /// <summary>
    /// These bases are not used by AccountService, which builds its request URLs from literal
    /// strings.
    /// </summary>
    public const string V1Base = "https://server.dictation.example/v1/";
    public const string V2Base = "https://server.dictation.example/v2/";

    /// <summary>Hub for the OAuth landing page that triggers the browser sign-in flow.</summary>
    public const string AppUrl = "https://app.dictation.example";

    /// <summary>Custom URI scheme the OAuth callback redirects to.</summary>
    public const string CallbackScheme = "cyreza-desktop";

    /// <summary>
    /// The platform query value here is "desktop", while the bridge request header says "windows".
    /// </summary>
    public static string OAuthLandingUrl => AppUrl + "/?platform=desktop";

    /// <summary>
    /// Web pricing page, with the user's token passed as the <c>token</c> query param.
    /// </summary>
    public static string PricingUrl(string token) =>
        AppUrl + "/pricing?token=" + Uri.EscapeDataString(token);
}
