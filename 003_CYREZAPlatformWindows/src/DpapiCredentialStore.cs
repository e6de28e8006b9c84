/*
 * Keeps an auth token and a cached profile JSON string in one file, as a JSON payload encrypted
 * with DPAPI for the current user. Every write loads the whole payload, changes one field, then
 * re-encrypts and rewrites the whole file, so setting one value keeps the other. Reads also go
 * through Load, so each get decrypts the file again instead of using a cache. All access runs
 * under one lock, and Load takes it too, which works inside the setters because Lock lets the
 * thread that holds it enter again.
 */
using CYREZA.Core.Account;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYREZA.Platform.Windows;

/// <summary>Per-user secure store for session credentials, backed by Windows DPAPI.
/// Values are encrypted to the current user's profile, so no other account on the
/// machine (and no other process run by another user) can read them.</summary>
public sealed class DpapiCredentialStore(string filePath) : ICredentialStore
{
    /// <summary>
    /// Guards the load-modify-save sequence, so two setters on different threads cannot both read
    /// the old payload and have one overwrite the other's change.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly string _filePath = filePath;

    public DpapiCredentialStore() : this(DefaultFilePath()) { }

    public string? GetAuthToken() => Load().AuthToken;

    public void SetAuthToken(string token)
    {
        using var _ = _lock.EnterScope();
        var payload = Load();
        payload.AuthToken = token;
        Save(payload);
    }

    public void DeleteAuthToken()
    {
        using var _ = _lock.EnterScope();
        var payload = Load();
        payload.AuthToken = null;
        Save(payload);
    }

    public string? GetCachedProfile() => Load().CachedProfileJson;

    public void SetCachedProfile(string profileJson)
    {
        using var _ = _lock.EnterScope();
        var payload = Load();
        payload.CachedProfileJson = profileJson;
        Save(payload);
    }

    public void DeleteCachedProfile()
    {
        using var _ = _lock.EnterScope();
        var payload = Load();
        payload.CachedProfileJson = null;
        Save(payload);
    }

    /// <summary>Reads and decrypts the stored payload. A missing, unreadable or
    /// corrupt file yields an empty payload.</summary>
    private Payload Load()
    {
        using var _ = _lock.EnterScope();
        if (!File.Exists(_filePath))
            return new Payload();
        try
        {
            var encrypted = File.ReadAllBytes(_filePath);
            // No entropy is passed, so only the user scope ties the data down. A file protected
            // for another user fails with CryptographicException, which the catch below turns into
            // an empty payload.
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Payload>(Encoding.UTF8.GetString(plain)) ?? new Payload();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return new Payload();
        }
    }

    private void Save(Payload payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // Save takes no lock of its own, because it is only called from setters that already hold
        // _lock.
        File.WriteAllBytes(_filePath, encrypted);
    }

    private static string DefaultFilePath()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYREZA");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "credentials.dat");
    }

    private sealed class Payload
    {
        public string? AuthToken { get; set; }
        public string? CachedProfileJson { get; set; }
    }
}
