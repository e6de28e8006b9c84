using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYREZA.Core.Account;

/// <summary>
/// Subset of the server's <c>/v1/user/get-my-details</c> response that the
/// client actually consumes.
///
/// <para>Server contract: the user fields may be wrapped in a <c>data</c> envelope.
/// <c>payment.plan = { identifier, name, isLifetime }</c> when present; otherwise the
/// flat <c>plan</c>, <c>planDisplayName</c> and <c>planIsLifetime</c> fields are used.</para>
/// </summary>
public sealed class UserProfile
{
    /// <summary>
    /// The only required field; Parse throws when "_id" is absent.
    /// </summary>
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string? AvatarUrl { get; init; }
    public UserPlan Plan { get; init; }
    public bool IsPaid { get; init; }

    // Plan-detail fields for UI labels like "Pro (Monthly)" / "Pro+ (Lifetime)".
    public string? PlanDisplayName { get; init; }

    public bool PlanIsLifetime { get; init; }

    /// <summary>Null when the server hasn't reported a value.</summary>
    public int? Credits { get; init; }

    public string? PlanRenewsAt { get; init; }
    public string? DefaultPromptId { get; init; }

    /// <summary>Null when the server hasn't reported a value.</summary>
    public bool? RefineTranscript { get; init; }

    /// <summary>
    /// Parses a server response, unwrapping the <c>data</c> envelope when present.
    /// </summary>
    public static UserProfile ParseApiResponse(string json)
    {
        // Throws JsonException on malformed text; the caller gets no partial profile.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
        {
            root = dataElement;
        }
        return Parse(root);
    }

    private static UserProfile Parse(JsonElement root)
    {
        // GetProperty throws KeyNotFoundException when "_id" is missing and
        // InvalidOperationException when it is not a string.
        var id = root.GetProperty("_id").GetString() ?? throw new JsonException("missing _id");
        var name = GetString(root, "name") ?? "";
        var email = GetString(root, "email") ?? "";
        // First non-empty of the keys in this order; "avatarURL" comes last and is the key the
        // cache writes.
        var avatarUrl = new[] { "socialPic", "pic", "profilePic", "profilePicture", "avatarURL" }
            .Select(key => GetString(root, key))
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));

        // Explicit isPaid from the server, if any. Without it, paid is derived from the plan.
        bool? isPaidFromServer = root.TryGetProperty("isPaid", out var isPaidEl)
            && (isPaidEl.ValueKind == JsonValueKind.True || isPaidEl.ValueKind == JsonValueKind.False)
            ? isPaidEl.GetBoolean() : null;

        UserPlan plan;
        bool isPaid;
        string? planDisplayName;
        bool planIsLifetime;

        // The nested payment.plan object wins over the flat fields; the flat path is what cached
        // JSON uses.
        if (root.TryGetProperty("payment", out var paymentEl)
            && paymentEl.ValueKind == JsonValueKind.Object
            && paymentEl.TryGetProperty("plan", out var planEl)
            && planEl.ValueKind == JsonValueKind.Object)
        {
            var identifier = GetString(planEl, "identifier") ?? "";
            var displayName = GetString(planEl, "name") ?? "";
            planIsLifetime = planEl.TryGetProperty("isLifetime", out var lifetimeEl)
                && (lifetimeEl.ValueKind == JsonValueKind.True || lifetimeEl.ValueKind == JsonValueKind.False)
                && lifetimeEl.GetBoolean();

            // An explicit isPaid false overrides the plan name, so a lapsed "pro_plus" subscriber
            // is Free with no label.
            if (isPaidFromServer == false)
            {
                plan = UserPlan.Free;
                planDisplayName = null;
            }
            else
            {
                plan = UserPlanExtensions.ParsePlan(identifier, displayName);
                planDisplayName = string.IsNullOrEmpty(displayName) ? null : displayName;
            }
            // With no isPaid from the server, paid status follows the parsed plan.
            isPaid = isPaidFromServer ?? plan != UserPlan.Free;
        }
        else
        {
            // Flat "plan" is read as a raw slug, not substring-matched, so "Pro Monthly" here
            // becomes Free.
            plan = UserPlanExtensions.FromRaw(GetString(root, "plan"));
            planDisplayName = GetString(root, "planDisplayName");
            planIsLifetime = root.TryGetProperty("planIsLifetime", out var lifetimeEl)
                && (lifetimeEl.ValueKind == JsonValueKind.True || lifetimeEl.ValueKind == JsonValueKind.False)
                && lifetimeEl.GetBoolean();
            isPaid = isPaidFromServer ?? plan != UserPlan.Free;
        }

        // GetInt32 throws on fractional or out-of-range numbers such as 1.5 or 3000000000.
        int? credits = root.TryGetProperty("credits", out var creditsEl)
            && creditsEl.ValueKind == JsonValueKind.Number
            ? creditsEl.GetInt32()
            : null;

        var planRenewsAt = GetString(root, "planRenewsAt");

        // A nested defaultPrompt object with a non-empty _id takes precedence over the flat
        // defaultPromptId.
        string? defaultPromptId = null;
        if (root.TryGetProperty("defaultPrompt", out var defaultPromptEl)
            && defaultPromptEl.ValueKind == JsonValueKind.Object)
        {
            var idStr = GetString(defaultPromptEl, "_id");
            if (!string.IsNullOrEmpty(idStr)) defaultPromptId = idStr;
        }
        if (defaultPromptId is null)
        {
            defaultPromptId = GetString(root, "defaultPromptId");
        }

        // Stays null unless the value is a JSON boolean, so a string "true" is ignored.
        bool? refineTranscript = root.TryGetProperty("refineTranscript", out var refineEl)
            && (refineEl.ValueKind == JsonValueKind.True || refineEl.ValueKind == JsonValueKind.False)
            ? refineEl.GetBoolean() : null;

        return new UserProfile
        {
            Id = id,
            Name = name,
            Email = email,
            AvatarUrl = avatarUrl,
            Plan = plan,
            IsPaid = isPaid,
            PlanDisplayName = planDisplayName,
            PlanIsLifetime = planIsLifetime,
            Credits = credits,
            PlanRenewsAt = planRenewsAt,
            DefaultPromptId = defaultPromptId,
            RefineTranscript = refineTranscript,
        };
    }

    /// <summary>
    /// Returns null both for a missing key and for a non-string value such as a number or null.
    /// </summary>
    private static string? GetString(JsonElement obj, string property)
        => obj.TryGetProperty(property, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>
    /// Serializes to a cache shape whose keys match the server's field names, so
    /// <see cref="FromCacheJson"/> can reuse the same parse path.
    /// </summary>
    public string ToCacheJson()
    {
        // isPaid is written explicitly, so the cached plan and paid flag are read back as stored
        // rather than re-derived.
        var shape = new CacheShape
        {
            Id = Id,
            Name = Name,
            Email = Email,
            AvatarUrl = AvatarUrl,
            Plan = Plan.ToRaw(),
            PlanDisplayName = PlanDisplayName,
            PlanIsLifetime = PlanIsLifetime,
            IsPaid = IsPaid,
            Credits = Credits,
            PlanRenewsAt = PlanRenewsAt,
            DefaultPromptId = DefaultPromptId,
            RefineTranscript = RefineTranscript,
        };
        return JsonSerializer.Serialize(shape);
    }

    public static UserProfile? FromCacheJson(string json)
    {
        try
        {
            // A cache with no string "_id" reads as no cache, like malformed JSON.
            using var doc = JsonDocument.Parse(json);
            // Reuse the same parse path as the server response so cached rows
            // round-trip identically to live rows.
            return Parse(doc.RootElement);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Key names match the flat server fields that Parse reads, not the payment.plan shape.
    /// </summary>
    private sealed class CacheShape
    {
        [JsonPropertyName("_id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("avatarURL")] public string? AvatarUrl { get; set; }
        [JsonPropertyName("plan")] public string Plan { get; set; } = "free";
        [JsonPropertyName("planDisplayName")] public string? PlanDisplayName { get; set; }
        [JsonPropertyName("planIsLifetime")] public bool PlanIsLifetime { get; set; }
        [JsonPropertyName("isPaid")] public bool IsPaid { get; set; }
        [JsonPropertyName("credits")] public int? Credits { get; set; }
        [JsonPropertyName("planRenewsAt")] public string? PlanRenewsAt { get; set; }
        [JsonPropertyName("defaultPromptId")] public string? DefaultPromptId { get; set; }
        [JsonPropertyName("refineTranscript")] public bool? RefineTranscript { get; set; }
    }
}
