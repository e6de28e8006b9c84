using System.Diagnostics.CodeAnalysis;

namespace CYREZA.Core.Account;

/// <summary>
/// Unknown is the start value before launch validation decides anything.
/// </summary>
public enum AuthStateKind
{
    Unknown,
    SignedOut,
    SigningIn,
    SignedIn,
    Offline,
}

/// <summary>
/// Authentication state of the account service.
///
/// States:
/// <list type="bullet">
///   <item><c>Unknown</c> — pre-validation</item>
///   <item><c>SignedOut</c> — no usable session</item>
///   <item><c>SigningIn</c> — OAuth browser flow is in flight</item>
///   <item><c>SignedIn</c> — normal active session. <see cref="AuthState.HasValidated"/>
///         is <c>false</c> while running off a cached profile awaiting the background
///         server validation; <c>true</c> once the server has OK'ed the token.</item>
///   <item><c>Offline</c> — we have a cached profile but the most recent server
///         call failed.</item>
/// </list>
/// </summary>
public readonly record struct AuthState(
    AuthStateKind Kind,
    UserProfile? Profile = null,
    string? Reason = null,
    bool HasValidated = false)
{
    /// <summary>
    /// Shared instances for the states that carry no profile or reason.
    /// </summary>
    public static readonly AuthState Unknown = new(AuthStateKind.Unknown);
    public static readonly AuthState SigningIn = new(AuthStateKind.SigningIn);

    /// <summary>
    /// Reason is free text such as "freshInstall", "tokenExpired" or "userInitiated"; null when
    /// unspecified.
    /// </summary>
    public static AuthState SignedOut(string? reason = null) =>
        new(AuthStateKind.SignedOut, Reason: reason);

    /// <summary>
    /// Only SignedIn carries HasValidated; Offline always leaves it false.
    /// </summary>
    public static AuthState SignedIn(UserProfile profile, bool hasValidated) =>
        new(AuthStateKind.SignedIn, Profile: profile, HasValidated: hasValidated);

    /// <summary>
    /// Offline always requires a profile, so an offline state can serve CurrentProfile and
    /// CurrentPlan.
    /// </summary>
    public static AuthState Offline(UserProfile profile, string reason) =>
        new(AuthStateKind.Offline, Profile: profile, Reason: reason);

    /// <summary>
    /// Offline counts as signed in for token and plan purposes.
    /// </summary>
    public bool IsSignedInOrOffline =>
        Kind is AuthStateKind.SignedIn or AuthStateKind.Offline;
}
