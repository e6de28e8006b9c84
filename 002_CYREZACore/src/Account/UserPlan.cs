using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYREZA.Core.Account;

/// <summary>
/// Canonical user plan, normalized from the server's <c>{ identifier, name, isLifetime }</c>
/// shape.
/// </summary>
public enum UserPlan
{
    /// <summary>
    /// Order is not significant for parsing; ParsePlan checks by substring, not by enum value.
    /// </summary>
    Free,
    Pro,
    ProPlus,
}

public static class UserPlanExtensions
{
    /// <summary>
    /// Derives <see cref="UserPlan"/> from the server's payment.plan payload.
    /// Substring match on the concatenated identifier + name handles both clean
    /// slugs and human-readable variants like
    /// <c>"Pro Plus Monthly (Auto Renewal) (Limited Time Promo - 30% Off - 3 months)"</c>.
    ///
    /// <para><b>Ordering is load-bearing.</b> Check Pro+ before Pro because every
    /// Pro+ identifier string contains the substring "pro" (e.g. <c>"pro_plus"</c>).
    /// Swapping the order regresses every Pro+ user to Pro.</para>
    /// </summary>
    public static UserPlan ParsePlan(string identifier, string displayName)
    {
        // Spaces are removed and hyphens become underscores: "Pro-Plus Monthly" becomes
        // "pro_plusmonthly" and matches pro_plus. Because spaces go, "pro plus" also becomes
        // "proplus".
        var combined = (identifier + " " + displayName)
            .ToLowerInvariant()
            .Replace(" ", "")
            .Replace("-", "_");

        if (combined.Contains("pro_plus")
            || combined.Contains("proplus")
            || combined.Contains("pro+")
            || combined.Contains("propluslifetime"))
        {
            return UserPlan.ProPlus;
        }
        // Any remaining "pro" substring counts, including words that merely contain those letters,
        // such as "promo" or "professional".
        if (combined.Contains("pro"))
        {
            return UserPlan.Pro;
        }
        return UserPlan.Free;
    }

    /// <summary>
    /// Both paid tiers allow online processing; only Free is offline-only.
    /// </summary>
    public static bool AllowsOnline(this UserPlan plan) => plan != UserPlan.Free;

    public static string DisplayName(this UserPlan plan) => plan switch
    {
        UserPlan.Free => "Free",
        UserPlan.Pro => "Pro",
        UserPlan.ProPlus => "Pro+",
        _ => "Free",
    };

    /// <summary>Raw string used for cache serialization.</summary>
    public static string ToRaw(this UserPlan plan) => plan switch
    {
        UserPlan.Free => "free",
        UserPlan.Pro => "pro",
        UserPlan.ProPlus => "pro_plus",
        _ => "free",
    };

    /// <summary>
    /// Inverse of ToRaw; null and unknown strings fall back to Free.
    /// </summary>
    public static UserPlan FromRaw(string? raw) => raw switch
    {
        "pro" => UserPlan.Pro,
        "pro_plus" => UserPlan.ProPlus,
        _ => UserPlan.Free,
    };
}
