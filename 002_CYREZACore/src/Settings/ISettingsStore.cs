namespace CYREZA.Core.Settings;

/// <summary>
/// Key/value settings storage. Reads return <c>defaultValue</c> when no value
/// has been stored yet.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// Returns defaultValue for missing keys; Contains tells an unset key from one stored as the
    /// default.
    /// </summary>
    T Get<T>(string key, T defaultValue = default!);
    void Set<T>(string key, T value);
    bool Contains(string key);
    void Remove(string key);
}
