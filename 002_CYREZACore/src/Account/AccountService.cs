using System.Net.Http;
using CYREZA.Core.Http;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYREZA.Core.Account;

/// <summary>
/// Owns the auth-state machine: stored-token read on launch, optimistic load of a cached
/// profile while a background server validation runs, token-apply + profile-fetch on
/// OAuth callback.
///
/// Token and cached-profile storage is delegated to <see cref="ICredentialStore"/>; the
/// cached profile is stored as JSON text.
/// </summary>
public sealed partial class AccountService : ObservableObject, IAuthTokenProvider
{
    /// <summary>
    /// Token and cached profile live only in the store; this service keeps no copy apart from
    /// State.Profile.
    /// </summary>
    private readonly ICredentialStore _credentials;
    private readonly HttpClient _httpClient;
    private readonly IOAuthLauncher _oauthLauncher;

    public AccountService(
        ICredentialStore credentials,
        HttpClient httpClient,
        IOAuthLauncher oauthLauncher)
    {
        _credentials = credentials;
        _httpClient = httpClient;
        _oauthLauncher = oauthLauncher;
    }

    [ObservableProperty]
    private AuthState _state = AuthState.Unknown;

    /// <summary>
    /// Returns the stored token only while signed in or offline, so calls made during Unknown or
    /// SigningIn go out unauthenticated even if a token is on disk.
    /// </summary>
    public string? CurrentToken => State.IsSignedInOrOffline
        ? _credentials.GetAuthToken()
        : null;

    public UserProfile? CurrentProfile => State.Profile;

    /// <summary>
    /// No profile counts as Free, so online features stay off until a profile is loaded.
    /// </summary>
    public UserPlan CurrentPlan => CurrentProfile?.Plan ?? UserPlan.Free;

    public bool IsSignedIn => State.IsSignedInOrOffline;

    /// <summary>
    /// Reads the stored token, hydrates state from the cached profile if one is available,
    /// then refreshes from the server and persists the new snapshot. On 401 the local
    /// session is dropped; on any other failure the state falls back to Offline with the
    /// cached profile, or SignedOut when there is none.
    /// </summary>
    public async Task ValidateOnLaunchAsync()
    {
        // Without a token there is nothing to validate or hydrate; the cached profile is not
        // consulted at all.
        var storedToken = _credentials.GetAuthToken();
        if (string.IsNullOrEmpty(storedToken))
        {
            State = AuthState.SignedOut(reason: "freshInstall");
            return;
        }

        // An unreadable cache yields null here, which leaves State unchanged until the server
        // answers.
        var cached = ReadCachedProfile();
        if (cached is not null)
            State = AuthState.SignedIn(cached, hasValidated: false);

        // The fresh profile is persisted before State changes, so observers reacting to SignedIn
        // already find the new snapshot in the store.
        try
        {
            var fresh = await GetMyDetailsAsync(storedToken);
            PersistProfile(fresh);
            State = AuthState.SignedIn(fresh, hasValidated: true);

            // Fire-and-forget migration to v2; errors are swallowed.
            BridgeToV2IfNeeded(storedToken);
        }
        catch (CloudApiException ex) when (ex.StatusCode == 401)
        {
            // Only a 401 clears the session; a network error or other status keeps the token for
            // the next launch.
            await SignOutAsync(reason: "tokenExpired");
        }
        catch
        {
            // Any other failure: keep app access through the cached profile when there is
            // one, else sign out.
            State = cached is not null
                ? AuthState.Offline(cached, "Couldn't reach Speech to Note.")
                : AuthState.SignedOut();
        }
    }

    /// <summary>Marks the service as mid-sign-in and opens the OAuth landing page in the browser.</summary>
    public void BeginSignIn()
    {
        // State stays SigningIn until ApplyTokenAsync runs; nothing here times out if the browser
        // flow is abandoned.
        State = AuthState.SigningIn;
        _oauthLauncher.OpenBrowser(CloudApiEndpoints.OAuthLandingUrl);
    }

    /// <summary>
    /// Called when the OAuth callback delivers a token. Stores it + force-refreshes
    /// the profile. If the profile fetch fails the token is removed so the user
    /// can retry from a clean state.
    /// </summary>
    public async Task ApplyTokenAsync(string token)
    {
        // The token is stored before the profile fetch so the bridge call and any CurrentToken
        // reader see it once SignedIn is set.
        _credentials.SetAuthToken(token);
        try
        {
            var profile = await GetMyDetailsAsync(token);
            PersistProfile(profile);
            State = AuthState.SignedIn(profile, hasValidated: true);

            BridgeToV2IfNeeded(token);
        }
        catch
        {
            // Rolls back the token written above and rethrows, so the caller still sees the
            // original failure.
            _credentials.DeleteAuthToken();
            State = AuthState.SignedOut();
            throw;
        }
    }

    /// <summary>
    /// Fire-and-forget POST to <c>/v2/auth/bridge-from-v1</c> with the given token.
    /// Errors are swallowed.
    /// </summary>
    private void BridgeToV2IfNeeded(string token)
    {
        // Runs on the thread pool and is not awaited; the caller returns before the request
        // completes.
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    "https://server.dictation.example/v2/auth/bridge-from-v1");
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // Sent only on the bridge call, not on the details request.
                request.Headers.Add("platform", "windows");

                using var response = await _httpClient
                    .SendAsync(request);
                var raw = await response.Content.ReadAsStringAsync();
                CloudHttpHelpers.ThrowIfUnsuccessful(response, raw);
            }
            catch
            {
                // Fire-and-forget — never throws to the caller.
            }
        });
    }

    /// <summary>
    /// Drops the stored token + cached profile and moves to SignedOut with the given reason.
    /// </summary>
    public Task SignOutAsync(string? reason = "userInitiated")
    {
        // Token and cache are both removed, so the next launch goes the freshInstall path.
        _credentials.DeleteAuthToken();
        _credentials.DeleteCachedProfile();
        State = AuthState.SignedOut(reason);
        return Task.CompletedTask;
    }

    private void PersistProfile(UserProfile profile)
    {
        _credentials.SetCachedProfile(profile.ToCacheJson());
    }

    private UserProfile? ReadCachedProfile()
    {
        var json = _credentials.GetCachedProfile();
        // Returns null on a missing or malformed cache, or one lacking "_id".
        return json is null ? null : UserProfile.FromCacheJson(json);
    }

    /// <summary>
    /// GETs <c>/v1/user/get-my-details</c> with <paramref name="token"/> as the bearer token.
    /// </summary>
    private async Task<UserProfile> GetMyDetailsAsync(string token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            "https://server.dictation.example/v1/user/get-my-details");
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // Non-success responses throw from ThrowIfUnsuccessful with the body already read, which
        // is how a 401 reaches ValidateOnLaunchAsync as CloudApiException.
        using var response = await _httpClient.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        CloudHttpHelpers.ThrowIfUnsuccessful(response, raw);
        return UserProfile.ParseApiResponse(raw);
    }
}
