/*
 * Holds one compile-time constant giving the update manifest's web address.
 */
namespace CYREZA.Core.Update;

public static class UpdateEndpoints
{
    public const string ManifestUrl =
        "https://updates.example/windows/latest.json";
}
