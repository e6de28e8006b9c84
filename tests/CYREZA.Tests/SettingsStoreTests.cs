/*
 * Checks that JsonSettingsStore writes typed values to a JSON file and that a new store on the
 * same path reads them back. It also checks that a read returns the caller's default when the key
 * is missing, holds a value of another type, or sits in a file that cannot be parsed.
 */
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Output;
using CYREZA.Core.Settings;
using CYREZA.Platform.Windows;

namespace CYREZA.Tests;

public class SettingsStoreTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own fresh folder and
    /// starts without a settings file.
    /// </summary>
    private readonly string _path = Path.Combine(TestPaths.NewFolder(), "settings.json");

    [Fact]
    public void Enums_hotkeys_and_vocabulary_survive_a_reload()
    {
        var settings = new JsonSettingsStore(_path);
        settings.Set("processingMode", ProcessingMode.Offline);
        settings.Set("triggerStyle", TriggerStyle.TwoShortcuts);
        settings.Set("outputMode", OutputMode.ClipboardOnly);
        settings.Set("startHotkey", new HotkeyCombo(0x0006, 0x44));
        settings.Set("vocabularyTerms", new List<VocabularyTerm> { new("Cần Thơ", "vi"), new("Aryavrat", "all") });

        // A second store on the same path can only see what the first one wrote to disk.
        var reloaded = new JsonSettingsStore(_path);

        Assert.Equal(ProcessingMode.Offline, reloaded.Get("processingMode", ProcessingMode.Online));
        Assert.Equal(TriggerStyle.TwoShortcuts, reloaded.Get("triggerStyle", TriggerStyle.OneShortcut));
        Assert.Equal(OutputMode.ClipboardOnly, reloaded.Get("outputMode", OutputMode.PasteAtCursor));
        Assert.Equal(new HotkeyCombo(0x0006, 0x44), reloaded.Get<HotkeyCombo?>("startHotkey", null));
        Assert.Equal(new[] { new VocabularyTerm("Cần Thơ", "vi"), new VocabularyTerm("Aryavrat", "all") },
            reloaded.Get<List<VocabularyTerm>>("vocabularyTerms", new()));
        // Enums are stored by name, so a reordered enum still reads back the same member.
        Assert.Contains("\"Offline\"", File.ReadAllText(_path));
    }

    [Fact]
    public void Missing_mismatched_or_corrupt_values_give_the_default()
    {
        var settings = new JsonSettingsStore(_path);
        // The text "thirty" is stored under a key that is later read as an int, so Get returns the
        // default 7 instead of throwing.
        settings.Set("audioRetentionDays", "thirty");
        Assert.Equal(7, settings.Get("audioRetentionDays", 7));
        Assert.Null(settings.Get<HotkeyCombo?>("stopHotkey", null));
        Assert.False(settings.Contains("stopHotkey"));

        // The JSON is cut off mid-value. The store is still created, and Get falls back to the
        // default true.
        File.WriteAllText(_path, "{ \"refineWithLLM\": fal");
        var corrupt = new JsonSettingsStore(_path);
        Assert.True(corrupt.Get("refineWithLLM", true));
    }
}
