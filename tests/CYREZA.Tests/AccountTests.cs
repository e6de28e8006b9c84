/*
 * Drives AccountService through the Dictation harness, where FakeCloud answers the details
 * endpoint and FakeCredentials keeps the token and cached profile in plain fields. Each account
 * test sets those fields, calls BeginSignIn, ApplyTokenAsync or ValidateOnLaunchAsync, then reads
 * back the AuthState, the current token, profile and plan, and what is left in the credential
 * store. The last two tests call UserProfile directly: they parse an API response, with and
 * without a data envelope, and round-trip the cache JSON.
 */
using System.Net;
using CYREZA.Core.Account;
using CYREZA.Core.Http;

namespace CYREZA.Tests;

public class AccountTests
{
    [Fact]
    public async Task Sign_in_opens_the_landing_page_then_stores_the_token_and_fetched_profile()
    {
        var d = new Dictation();
        // A token is already stored, so the test can show that CurrentToken ignores it while a
        // sign-in is in progress.
        d.Credentials.Token = "old-token";

        d.Account.BeginSignIn();
        Assert.Equal(AuthStateKind.SigningIn, d.Account.State.Kind);
        Assert.Equal(CloudApiEndpoints.OAuthLandingUrl, Assert.Single(d.Browser.Opened));
        // Mid-sign-in, calls go out without the token that is on disk.
        Assert.Null(d.Account.CurrentToken);

        // ApplyTokenAsync fetches the details endpoint with the new token; FakeCloud answers with
        // user-1 on a free plan because Paid is false.
        await d.Account.ApplyTokenAsync("token-1");

        Assert.Equal(AuthStateKind.SignedIn, d.Account.State.Kind);
        Assert.True(d.Account.State.HasValidated);
        Assert.Equal("token-1", d.Account.CurrentToken);
        Assert.Equal("user-1", d.Account.CurrentProfile!.Id);
        Assert.Equal(UserPlan.Free, d.Account.CurrentPlan);
        // The cached profile is stored as cache JSON and must parse back through FromCacheJson
        // with the email from the details response.
        Assert.Equal("ada@example.com", UserProfile.FromCacheJson(d.Credentials.Profile!)!.Email);
    }

    [Fact]
    public async Task A_token_the_server_refuses_is_removed_and_the_error_reaches_the_caller()
    {
        var d = new Dictation();
        // Only the details endpoint returns 401; its status reaches the caller on
        // CloudApiException.StatusCode.
        d.Cloud.DetailsStatus = HttpStatusCode.Unauthorized;

        var ex = await Assert.ThrowsAsync<CloudApiException>(() => d.Account.ApplyTokenAsync("bad-token"));

        Assert.Equal(401, ex.StatusCode);
        // The refused token is not kept in the credential store, and the state falls back to
        // SignedOut.
        Assert.Null(d.Credentials.Token);
        Assert.Equal(AuthStateKind.SignedOut, d.Account.State.Kind);
    }

    [Fact]
    public async Task Returning_launch_validates_the_stored_token_and_refreshes_the_cached_plan()
    {
        var d = new Dictation();
        d.Credentials.Token = "token-1";
        // The cache says free while the server now reports a paid plan, so the assertions below
        // show that the server's answer replaced the cache.
        d.Credentials.Profile = """{ "_id": "user-1", "email": "ada@example.com", "plan": "free" }""";
        d.Cloud.Paid = true;

        await d.Account.ValidateOnLaunchAsync();

        Assert.Equal(AuthStateKind.SignedIn, d.Account.State.Kind);
        Assert.True(d.Account.State.HasValidated);
        Assert.Equal(UserPlan.Pro, d.Account.CurrentPlan);
        // The refreshed plan is written back into the stored cache JSON as well as held in memory.
        Assert.Equal(UserPlan.Pro, UserProfile.FromCacheJson(d.Credentials.Profile)!.Plan);

        // A cache that lost its id is no cached profile: the launch still refreshes from the server.
        var damaged = new Dictation();
        damaged.Credentials.Token = "token-1";
        damaged.Credentials.Profile = """{ "email": "ada@example.com", "plan": "pro" }""";
        await damaged.Account.ValidateOnLaunchAsync();
        Assert.Equal("user-1", damaged.Account.CurrentProfile!.Id);
    }

    [Fact]
    public async Task Returning_launch_without_a_token_is_a_fresh_install_and_asks_nothing()
    {
        var d = new Dictation();
        // Only a cached profile is stored and no token, so the profile alone must not count as a
        // sign-in.
        d.Credentials.Profile = """{ "_id": "user-1", "plan": "pro" }""";

        await d.Account.ValidateOnLaunchAsync();

        Assert.Equal(AuthState.SignedOut("freshInstall"), d.Account.State);
        // No request of any kind reaches the cloud handler.
        Assert.Empty(d.Cloud.Requests);
    }

    [Fact]
    public async Task Returning_launch_with_the_server_unreachable_runs_offline_on_the_cached_profile()
    {
        var d = new Dictation();
        d.Credentials.Token = "token-1";
        d.Credentials.Profile = """{ "_id": "user-1", "email": "ada@example.com", "plan": "pro" }""";
        // Unreachable makes FakeCloud throw HttpRequestException instead of answering, as a
        // network failure would.
        d.Cloud.Unreachable = true;

        await d.Account.ValidateOnLaunchAsync();

        Assert.Equal(AuthStateKind.Offline, d.Account.State.Kind);
        Assert.Equal(UserPlan.Pro, d.Account.CurrentPlan);
        // Offline keeps the stored token and takes the plan from the cached profile.
        Assert.Equal("token-1", d.Account.CurrentToken);
    }

    [Fact]
    public async Task Returning_launch_with_an_expired_token_drops_token_and_cache()
    {
        var d = new Dictation();
        d.Credentials.Token = "token-1";
        d.Credentials.Profile = """{ "_id": "user-1", "plan": "pro" }""";
        d.Cloud.DetailsStatus = HttpStatusCode.Unauthorized;

        await d.Account.ValidateOnLaunchAsync();

        // A 401 at launch gives the reason tokenExpired, unlike freshInstall when no token exists.
        Assert.Equal(AuthState.SignedOut("tokenExpired"), d.Account.State);
        Assert.Null(d.Credentials.Token);
        Assert.Null(d.Credentials.Profile);
    }

    /// <summary>
    /// The top-level plan field says free in every row and decides none of them; the result follows
    /// payment.plan.identifier gated by isPaid. Row one: pro_plus with isPaid true gives ProPlus
    /// and keeps the plan name as label. Row two: pro_monthly with isPaid null gives Pro, so a
    /// missing flag does not block the plan. Row three: isPaid false forces Free and drops the
    /// label, even though the identifier says pro_plus.
    /// </summary>
    [Theory]
    [InlineData("pro_plus", "Pro Plus Monthly (Auto Renewal)", "true", UserPlan.ProPlus, "Pro Plus Monthly (Auto Renewal)")]
    [InlineData("pro_monthly", "Pro Monthly", "null", UserPlan.Pro, "Pro Monthly")]
    [InlineData("pro_plus", "Pro Plus", "false", UserPlan.Free, null)]
    public void The_plan_comes_from_payment_plan_inside_the_data_envelope(
        string identifier, string name, string isPaid, UserPlan expected, string? expectedLabel)
    {
        var profile = UserProfile.ParseApiResponse($$"""
            { "data": { "_id": "u", "email": "a@b.c", "isPaid": {{isPaid}}, "plan": "free",
                        "payment": { "plan": { "identifier": "{{identifier}}", "name": "{{name}}", "isLifetime": true } } } }
            """);

        Assert.Equal("u", profile.Id);
        Assert.Equal(expected, profile.Plan);
        Assert.Equal(expectedLabel, profile.PlanDisplayName);
        // IsPaid follows the parsed plan, not the raw flag: in row two isPaid is null yet IsPaid
        // is true.
        Assert.Equal(expected != UserPlan.Free, profile.IsPaid);
    }

    [Fact]
    public void The_cached_profile_reads_back_as_it_was_stored()
    {
        // This response has no data envelope and carries every field the cache is expected to
        // keep, including credits and the default prompt's id.
        var profile = UserProfile.ParseApiResponse("""
            { "_id": "u", "name": "Ada", "email": "a@b.c", "pic": "https://x/a.png", "credits": 12,
              "defaultPrompt": { "_id": "p1" }, "refineTranscript": true,
              "payment": { "plan": { "identifier": "pro_plus_lifetime", "name": "Pro+ Lifetime", "isLifetime": true } } }
            """);

        var cached = UserProfile.FromCacheJson(profile.ToCacheJson())!;

        // Comparing two tuples checks all ten fields in one assertion.
        Assert.Equal(
            (profile.Id, profile.Name, profile.Email, profile.AvatarUrl, profile.Plan, profile.PlanDisplayName, profile.PlanIsLifetime, profile.IsPaid, profile.Credits, profile.DefaultPromptId),
            (cached.Id, cached.Name, cached.Email, cached.AvatarUrl, cached.Plan, cached.PlanDisplayName, cached.PlanIsLifetime, cached.IsPaid, cached.Credits, cached.DefaultPromptId));
        // The lifetime identifier pro_plus_lifetime still maps to ProPlus after the round trip.
        Assert.Equal(UserPlan.ProPlus, cached.Plan);
        // Malformed cache JSON yields null instead of throwing.
        Assert.Null(UserProfile.FromCacheJson("{ not json"));
    }
}
