using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace CYREZA.Core.App;

public static class AppVersion
{
    /// <summary>
    /// Informational version first so a "1.2.3-beta+sha" string survives; falls back to the
    /// assembly version, then "0.0.0" when neither is present.
    /// </summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppVersion).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>True when <paramref name="candidate"/> is a strictly higher semantic version
    /// than <paramref name="baseline"/>; false when either string is not a parseable version
    /// (fail closed — a malformed remote value never triggers an update).
    /// Pre-release (<c>-beta</c>) and build-metadata (<c>+sha</c>) suffixes are ignored for
    /// comparison.</summary>
    public static bool IsNewer(string candidate, string baseline) =>
        TryParse(candidate, out var candidateVersion) && TryParse(baseline, out var baselineVersion)
        && candidateVersion > baselineVersion;

    /// <summary>
    /// Strips build metadata, then any pre-release tag: "1.4.0-rc.1+abc" parses as 1.4.0, so
    /// 1.4.0-rc.1 is not newer than 1.4.0. Version.TryParse needs at least major.minor, so a bare
    /// "2" fails and the comparison returns false.
    /// </summary>
    private static bool TryParse(string value, [NotNullWhen(true)] out Version? version)
        => Version.TryParse(
            value.Split('+', 2)[0].Split('-', 2)[0],
            out version);
}
