namespace CYREZA.Core.Account;

/// <summary>
/// Where the auth token and the cached profile JSON live.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Null means no token stored; an empty string is treated the same way at launch.
    /// </summary>
    string? GetAuthToken();
    void SetAuthToken(string token);
    void DeleteAuthToken();

    string? GetCachedProfile();
    /// <summary>
    /// Receives the JSON produced by UserProfile.ToCacheJson.
    /// </summary>
    void SetCachedProfile(string profileJson);
    void DeleteCachedProfile();
}
