/*
 * Holds device settings as a string-keyed map of JSON elements, loaded once from the file at
 * construction and served from memory after that. Each Set, and each Remove that finds its key,
 * rewrites the whole file as indented JSON, so the file matches the map after every change. Typed
 * values pass through ElementOptions in both directions, so an enum is stored as its name string
 * rather than a number. Changes made to the file by another process after construction are not
 * picked up.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CYREZA.Core.Settings;

namespace CYREZA.Platform.Windows;

/// <summary>Per-user device settings in a single JSON file under LocalAppData.
/// Values are stored as JSON elements, so bools, strings, and enums all round-trip.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions ElementOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Lock _lock = new();
    private readonly string _filePath;
    private readonly Dictionary<string, JsonElement> _values;

    public JsonSettingsStore() : this(DefaultFilePath()) { }

    /// <param name="filePath">The JSON file to persist to.</param>
    public JsonSettingsStore(string filePath)
    {
        _filePath = filePath;
        _values = Load(filePath);
    }

    public T Get<T>(string key, T defaultValue = default!)
    {
        using var _ = _lock.EnterScope();
        if (!_values.TryGetValue(key, out var element))
            return defaultValue;

        try
        {
            // A stored element that does not fit T, such as a string read as bool, throws
            // JsonException and yields defaultValue. A JSON null also yields defaultValue.
            return JsonSerializer.Deserialize<T>(element, ElementOptions) ?? defaultValue;
        }
        catch (JsonException)
        {
            return defaultValue;
        }
    }

    public void Set<T>(string key, T value)
    {
        using var _ = _lock.EnterScope();
        _values[key] = JsonSerializer.SerializeToElement(value, ElementOptions);
        Save();
    }

    public bool Contains(string key)
    {
        using var _ = _lock.EnterScope();
        return _values.ContainsKey(key);
    }

    public void Remove(string key)
    {
        using var _ = _lock.EnterScope();
        // Removing a key that is not there leaves the file untouched.
        if (_values.Remove(key))
            Save();
    }

    private void Save()
    {
        var json = JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_filePath, json);
    }

    private static Dictionary<string, JsonElement> Load(string path)
    {
        if (!File.Exists(path))
            return new Dictionary<string, JsonElement>();
        try
        {
            var text = File.ReadAllText(path);
            // Only malformed JSON is caught here. A file whose whole text is null also becomes an
            // empty map.
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text)
                ?? new Dictionary<string, JsonElement>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, JsonElement>();
        }
    }

    private static string DefaultFilePath()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYREZA");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "settings.json");
    }
}
