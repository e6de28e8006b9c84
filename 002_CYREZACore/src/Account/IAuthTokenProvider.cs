namespace CYREZA.Core.Account;

/// <summary>
/// Supplies the bearer token for authenticated cloud calls, or null when there is none.
/// </summary>
public interface IAuthTokenProvider
{
    /// <summary>
    /// Null both when no token is stored and when the auth state is not signed in or offline.
    /// </summary>
    string? CurrentToken { get; }
}
