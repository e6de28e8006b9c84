/*
 * Builds the whole settings surface in code: a navigation selection picks one of six panes, and
 * RenderPane clears the content host and refills it with section cards made by the pane builders.
 * Every row reads its current value from the settings store when it is built and writes changes
 * back through a callback. When a change affects other rows (segmented picks, hotkey edits,
 * vocabulary edits, taskbar and tray coupling, model download progress), the page rebuilds the
 * active pane instead of patching individual controls. Brushes and the mono font are cached once
 * in the constructor before the first render, and every builder uses them. Side effects go to the
 * injected services: launch-at-login, hotkey manager, model manager, update checker, recordings
 * store and account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CYREZA.App.Design;
using CYREZA.Core.Account;
using CYREZA.Core.App;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Output;
using CYREZA.Core.Recording;
using CYREZA.Core.Settings;
using CYREZA.Core.Transcription;
using CYREZA.Core.Update;
using Windows.System;

namespace CYREZA.App.Views.Settings;

/// <summary>
/// Sidebar nav plus nested row/section cards, built in code from Grid/StackPanel/
/// Border elements with theme-resource brushes.
/// </summary>
public sealed partial class SettingsPage
{
    /// <summary>
    /// Each member name doubles as the Tag string of a navigation item. OnNavSelectionChanged
    /// parses the tag with Enum.TryParse, which matches case-sensitively here, so a tag that does
    /// not spell a member exactly is ignored and the current pane stays.
    /// </summary>
    private enum Pane
    {
        General,
        Recording,
        Shortcuts,
        Languages,
        Vocabulary,
        Privacy,
    }

    /// <summary>
    /// Code is what gets stored (preferredLanguage, and each vocabulary term's language), and Name
    /// is what the user sees. The array order sets the order of both the language select and the
    /// vocabulary language combo. The vocabulary combo appends an extra "All languages" entry after
    /// the last one, stored as code "all".
    /// </summary>
    private static readonly (string Code, string Name)[] Languages = new[]
    {
        ("en", "English"),
        ("hi", "Hindi"),
        ("es", "Spanish"),
        ("fr", "French"),
        ("de", "German"),
        ("pt", "Portuguese"),
        ("ja", "Japanese"),
        ("zh", "Chinese"),
        ("ar", "Arabic"),
        ("bn", "Bengali"),
        ("ta", "Tamil"),
        ("te", "Telugu"),
        ("mr", "Marathi"),
        ("gu", "Gujarati"),
        ("pa", "Punjabi"),
        ("ur", "Urdu"),
    };

    private readonly Microsoft.UI.Xaml.Window _window;
    private readonly ISettingsStore _settings;
    private readonly AccountService _account;
    private readonly AppCoordinator _coordinator;
    private readonly IHotkeyManager _hotkeys;
    private readonly ILaunchAtLoginService _launchAtLogin;
    private readonly WhisperModelManager _models;
    private readonly IMicrophoneCatalog _microphones;
    private readonly UpdateService _updates;
    /// <summary>
    /// Captured from the thread that constructs the page, so work posted through it later runs on
    /// that thread. The model manager's Changed handler relies on this to rebuild controls on the
    /// UI thread.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Set by CacheResources. The null! only silences nullability until then, so no builder may run
    /// before the constructor has called CacheResources.
    /// </summary>
    private Microsoft.UI.Xaml.Media.Brush _textPrimary = null!;
    private Microsoft.UI.Xaml.Media.Brush _textSecondary = null!;
    private Microsoft.UI.Xaml.Media.Brush _textTertiary = null!;
    private Microsoft.UI.Xaml.Media.Brush _cardBackground = null!;
    private Microsoft.UI.Xaml.Media.Brush _cardStroke = null!;
    private Microsoft.UI.Xaml.Media.Brush _controlFillDefault = null!;
    private Microsoft.UI.Xaml.Media.Brush _controlFillSecondary = null!;
    private Microsoft.UI.Xaml.Media.Brush _accent = null!;
    private Microsoft.UI.Xaml.Media.Brush _accentHover = null!;
    private Microsoft.UI.Xaml.Media.Brush _accentPressed = null!;
    private Microsoft.UI.Xaml.Media.Brush _accentTint = null!;
    private Microsoft.UI.Xaml.Media.Brush _lavender = null!;
    private Microsoft.UI.Xaml.Media.FontFamily _mono = null!;
    /// <summary>
    /// Starts on General, matching the NavGeneral item the constructor selects. RenderPane reads it
    /// to decide which header text and builder to use.
    /// </summary>
    private Pane _activePane = Pane.General;

    public SettingsPage(
        Microsoft.UI.Xaml.Window window,
        ISettingsStore settings,
        AccountService account,
        AppCoordinator coordinator,
        IHotkeyManager hotkeys,
        ILaunchAtLoginService launchAtLogin,
        WhisperModelManager models,
        IMicrophoneCatalog microphones,
        UpdateService updates)
    {
        // Named elements from the markup (NavView, PanelContentHost, the badge and the title
        // texts) exist only after this call, so it has to come before anything below touches them.
        InitializeComponent();
        _window = window;
        _settings = settings;
        _account = account;
        _coordinator = coordinator;
        _hotkeys = hotkeys;
        _launchAtLogin = launchAtLogin;
        _models = models;
        _microphones = microphones;
        _updates = updates;
        // Download progress changes the offline model card, so each Changed event queues a full
        // re-render of whatever pane is active. The handler posts to the captured dispatcher queue
        // instead of calling RenderPane directly, so the rebuild happens on the UI thread even if
        // the manager raises Changed from another thread.
        _models.Changed += (_, _) => _dispatcherQueue.TryEnqueue(RenderPane);
        // Must run before the first RenderNav and RenderPane, since both build elements using the
        // cached brushes and font.
        CacheResources();
        NavView.SelectedItem = NavGeneral;
        RenderNav();
        RenderPane();
    }

    private void CacheResources()
    {
        // Every brush and the font are read once from application resources, for the theme the
        // window forces, and reused by all builders. Each key listed here has to exist there.
        var r = new ThemeResources(_window);
        _textPrimary = (Microsoft.UI.Xaml.Media.Brush)r["TextFillColorPrimaryBrush"];
        _textSecondary = (Microsoft.UI.Xaml.Media.Brush)r["TextFillColorSecondaryBrush"];
        _textTertiary = (Microsoft.UI.Xaml.Media.Brush)r["TextFillColorTertiaryBrush"];
        _cardBackground = (Microsoft.UI.Xaml.Media.Brush)r["CardBackgroundFillColorDefaultBrush"];
        _cardStroke = (Microsoft.UI.Xaml.Media.Brush)r["CardStrokeColorDefaultBrush"];
        _controlFillDefault = (Microsoft.UI.Xaml.Media.Brush)r["ControlFillColorDefaultBrush"];
        _controlFillSecondary = (Microsoft.UI.Xaml.Media.Brush)r["ControlFillColorSecondaryBrush"];
        _accent = (Microsoft.UI.Xaml.Media.Brush)r["WinAccentBrush"];
        _accentHover = (Microsoft.UI.Xaml.Media.Brush)r["WinAccentHoverBrush"];
        _accentPressed = (Microsoft.UI.Xaml.Media.Brush)r["WinAccentPressedBrush"];
        _accentTint = (Microsoft.UI.Xaml.Media.Brush)r["WinAccentTintBrush"];
        _lavender = (Microsoft.UI.Xaml.Media.Brush)r["CYREZALavenderBrush"];
        _mono = (Microsoft.UI.Xaml.Media.FontFamily)r["CYREZAMonoFont"];
    }

    /// <summary>
    /// Shows the vocabulary term count on the nav item, collapsing the badge at zero rather than
    /// showing 0. The add and delete handlers call this again after saving, so the badge stays in
    /// step with the stored list.
    /// </summary>
    private void RenderNav()
    {
        int vocabCount = VocabularyTerms().Count;
        VocabularyBadge.Value = vocabCount;
        VocabularyBadge.Visibility = vocabCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Only nav items whose Tag parses as a Pane switch panes. Anything else (no tag, an
        // unknown tag, or a selection that is not a NavigationViewItem) leaves the active pane as
        // it was.
        if (args.SelectedItem is NavigationViewItem item
            && item.Tag is string tag
            && Enum.TryParse(tag, out Pane pane))
        {
            _activePane = pane;
            RenderPane();
        }
    }

    /// <summary>
    /// Central rebuild: sets the header text for the active pane, then discards the host's existing
    /// children and adds freshly built sections. Because everything is rebuilt from stored
    /// settings, callers use it to make the UI reflect a change. Any unsaved input, such as text
    /// typed into the vocabulary box, is lost on each call.
    /// </summary>
    private void RenderPane()
    {
        (string title, string subtitle) = _activePane switch
        {
            Pane.General => ("General", "Appearance, startup, and app-level preferences."),
            Pane.Recording => ("Recording", "How dictation captures and delivers your words."),
            Pane.Shortcuts => ("Shortcuts", "Trigger dictation without leaving your keyboard."),
            Pane.Languages => ("Languages & Models", "Pick the language you dictate in."),
            Pane.Vocabulary => ("Vocabulary", "Names, jargon, and acronyms for future transcription accuracy."),
            Pane.Privacy => ("Privacy", "Your voice and your notes — under your control."),
            _ => ("", ""),
        };

        PaneTitleText.Text = title;
        PaneSubtitleText.Text = subtitle;
        // Clearing first is what keeps repeated renders from stacking old sections under new ones.
        PanelContentHost.Children.Clear();

        FrameworkElement[] sections = _activePane switch
        {
            Pane.General => BuildGeneralPane(),
            Pane.Recording => BuildRecordingPane(),
            Pane.Shortcuts => BuildShortcutsPane(),
            Pane.Languages => BuildLanguagesPane(),
            Pane.Vocabulary => BuildVocabularyPane(),
            Pane.Privacy => BuildPrivacyPane(),
            _ => Array.Empty<FrameworkElement>(),
        };

        foreach (FrameworkElement s in sections)
        {
            PanelContentHost.Children.Add(s);
        }
    }

    // ---------- Panes ----------

    private FrameworkElement[] BuildGeneralPane()
    {
        // Falls back to "System" both when the key is missing and when the stored value reads back
        // null. The segmented row highlights whichever option equals this string, so an
        // unrecognised stored value highlights none.
        string theme = _settings.Get<string>("appTheme", "System") ?? "System";
        // The tray row's switch shows the inverse of hideTrayIcon (stored false means the switch
        // is on), while the taskbar row shows hideTaskbarIcon directly. Their two handlers
        // cross-check each other so at least one of the icons stays visible.
        return new FrameworkElement[]
        {
            BuildSection("Appearance", new[]
            {
                BuildSegmentedRow("Theme", "Match Windows or pin to light or dark.",
                    new[] { "Light", "Dark", "System" }, theme, enabled: true, onChanged: ApplyTheme),
            }),
            BuildSection("System", new[]
            {
                BuildToggleRow(
                    "Launch at startup",
                    "Open Speech to Note when you sign in to Windows.",
                    _launchAtLogin.IsEnabled,
                    enabled: true,
                    onChanged: value => _launchAtLogin.SetEnabled(value)),
                BuildToggleRow(
                    "System tray icon",
                    "Its menu is your way back to Settings, Transcripts, and Quit once the window is closed — stays on if you turn off the taskbar icon below.",
                    !_settings.Get<bool>("hideTrayIcon", false),
                    enabled: true,
                    onChanged: ApplyTrayIconVisible),
                BuildToggleRow(
                    "Hide taskbar icon",
                    "Run as a tray-only app — reopen it from the tray icon.",
                    _settings.Get<bool>("hideTaskbarIcon", false),
                    enabled: true,
                    onChanged: ApplyTaskbarVisibility),
            }),
            BuildSection("Feedback", new[]
            {
                BuildToggleRow(
                    "Sound on start & stop",
                    "Subtle chime when dictation begins or ends.",
                    _settings.Get<bool>("soundOnStartStop", false),
                    enabled: true,
                    onChanged: value => _settings.Set("soundOnStartStop", value)),
                BuildToggleRow(
                    "Check for updates automatically",
                    "Checks once a day and asks before installing anything.",
                    _settings.Get<bool>("checkForUpdatesAutomatically", true),
                    enabled: true,
                    onChanged: value => _settings.Set("checkForUpdatesAutomatically", value)),
                BuildCheckForUpdatesNowRow(),
                BuildToggleRow(
                    "Notify when dictation completes",
                    "System notification confirming what was pasted or copied. Off by default — the HUD pill already shows this.",
                    _settings.Get<bool>("showNotificationOnComplete", false),
                    enabled: true,
                    onChanged: value => _settings.Set("showNotificationOnComplete", value)),
            }),
        };
    }

    /// <summary>
    /// Builds a row for a manual update check. The click handler awaits the check, then inspects
    /// UpdateService.State: UpToDate and Failed each get a dialog, and any other resulting state
    /// shows nothing from this page.
    /// </summary>
    private FrameworkElement BuildCheckForUpdatesNowRow()
    {
        var checkNowButton = new Button
        {
            Content = "Check Now",
            Height = 32,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
        };
        ButtonPalette.SetPalette(
            checkNowButton,
            _controlFillDefault,
            _controlFillSecondary,
            _controlFillSecondary,
            _textPrimary,
            _textPrimary,
            _cardStroke);
        checkNowButton.Click += async (_, _) =>
        {
            // The dialog below is chosen from the service's State after this await returns, not
            // from a return value. The outcome therefore depends on the service having updated
            // State by the time the task completes.
            await _updates.CheckForUpdatesAsync(true);
            if (_updates.State == UpdateState.UpToDate)
            {
                // WinUI 3 dialogs need XamlRoot set before ShowAsync, and the page's root grid
                // supplies it.
                var upToDate = new ContentDialog
                {
                    Title = "You're up to date",
                    Content = "Speech to Note " + AppVersion.Current + " is the latest version.",
                    CloseButtonText = "OK",
                    XamlRoot = RootGrid.XamlRoot,
                };
                await upToDate.ShowAsync();
            }
            else if (_updates.State == UpdateState.Failed)
            {
                // When the service has no LastError, a generic retry message is shown instead of
                // an empty body.
                var failed = new ContentDialog
                {
                    Title = "Couldn't check for updates",
                    Content = _updates.LastError ?? "Please try again later.",
                    CloseButtonText = "OK",
                    XamlRoot = RootGrid.XamlRoot,
                };
                await failed.ShowAsync();
            }
        };
        return BuildStaticRow("Check for updates now", "Manually check for a newer version right away.", checkNowButton);
    }

    /// <summary>
    /// Persists the chosen label, then maps it to an ElementTheme: "Light" and "Dark" pin the
    /// theme, and any other value, "System" included, uses Default so the app follows Windows. The
    /// theme is applied to the XamlRoot's content, so it reaches the whole window content rather
    /// than just this page. If the page is not in a visual tree yet (XamlRoot null), only the
    /// setting is saved.
    /// </summary>
    private void ApplyTheme(string value)
    {
        _settings.Set("appTheme", value);
        ElementTheme theme = value switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        if (XamlRoot?.Content is FrameworkElement root)
        {
            root.RequestedTheme = theme;
        }
    }

    private void ApplyTaskbarVisibility(bool hide)
    {
        // Hiding the taskbar icon while the tray icon is also hidden would leave
        // no way back, so the tray icon gets turned on alongside it.
        if (hide && _settings.Get<bool>("hideTrayIcon", false))
        {
            _settings.Set("hideTrayIcon", false);
            App.SetTrayIconVisible(true);
        }
        _settings.Set("hideTaskbarIcon", hide);
        // IsShownInSwitchers controls whether the window appears in the taskbar and task
        // switchers, so hiding the taskbar icon maps to false here.
        WinUIEx.WindowExtensions.GetAppWindow(_window).IsShownInSwitchers = !hide;
        // The re-render makes the tray switch show any forced-on state. For example, with
        // hideTrayIcon true, turning this switch on flips hideTrayIcon to false, and the rebuilt
        // tray switch reads on.
        RenderPane();
    }

    /// <summary>
    /// Applies the same guard as the taskbar handler, from the other side, with the taskbar icon
    /// restored first. Example: hideTaskbarIcon is true and the tray switch is turned off.
    /// hideTaskbarIcon becomes false and the window returns to the switchers, then hideTrayIcon is
    /// stored as true.
    /// </summary>
    private void ApplyTrayIconVisible(bool show)
    {
        // The switch reports visibility, but the setting stores the inverse, so the value is
        // flipped before it is saved.
        bool hide = !show;
        if (hide && _settings.Get<bool>("hideTaskbarIcon", false))
        {
            _settings.Set("hideTaskbarIcon", false);
            WinUIEx.WindowExtensions.GetAppWindow(_window).IsShownInSwitchers = true;
        }
        _settings.Set("hideTrayIcon", hide);
        App.SetTrayIconVisible(show);
        RenderPane();
    }

    private FrameworkElement[] BuildRecordingPane()
    {
        // The output mode row maps labels to OutputMode both ways. PasteAtCursor shows "Paste at
        // cursor" and any other stored mode shows "Copy to clipboard"; picking "Copy to clipboard"
        // stores ClipboardOnly.
        return new FrameworkElement[]
        {
            BuildSection("Input", new[]
            {
                BuildMicrophoneRow(),
                BuildToggleRow(
                    "Auto-stop on silence",
                    "Stop recording after 2 seconds of quiet.",
                    _settings.Get<bool>("autoStopOnSilence", false),
                    enabled: true,
                    onChanged: value => _settings.Set("autoStopOnSilence", value)),
            }),
            BuildSection("Output", new[]
            {
                BuildSegmentedRow(
                    "Output mode",
                    "What happens to your transcript when dictation ends.",
                    new[] { "Paste at cursor", "Copy to clipboard" },
                    _settings.Get<OutputMode>("outputMode", OutputMode.PasteAtCursor) == OutputMode.PasteAtCursor
                        ? "Paste at cursor" : "Copy to clipboard",
                    enabled: true,
                    onChanged: value => _settings.Set(
                        "outputMode", value == "Paste at cursor" ? OutputMode.PasteAtCursor : OutputMode.ClipboardOnly)),
                BuildToggleRow(
                    "Clean up filler words & grammar",
                    "Remove ums, ahs, and tighten sentences (Pro).",
                    _settings.Get<bool>("refineWithLLM", true),
                    enabled: true,
                    onChanged: value => _settings.Set("refineWithLLM", value)),
            }),
        };
    }

    /// <summary>
    /// Builds the device list with a synthetic "default" entry first, then one entry per currently
    /// available device. The stored id is shown only if a device with that id is available now.
    /// Otherwise the select falls back to "default" without changing what is stored.
    /// </summary>
    private FrameworkElement BuildMicrophoneRow()
    {
        string? selectedId = _settings.Get<string?>("selectedMicrophoneId", null);
        var devices = new List<(string Id, string Label)> { ("default", "Default microphone") };
        IReadOnlyList<MicrophoneDevice> available = _microphones.GetAvailableMicrophones();
        // The system default device is marked by appending " (Default)" to its own name, which
        // keeps it distinct from the synthetic first entry.
        devices.AddRange(available.Select(d => (d.Id, d.IsSystemDefault ? $"{d.Name} (Default)" : d.Name)));
        // For example, a stored id for a device that is no longer listed matches nothing in
        // available, so currentId becomes "default" and the first entry is selected.
        string currentId = selectedId != null && available.Any(d => d.Id == selectedId) ? selectedId : "default";

        // BuildSelect sets the selection before wiring SelectionChanged, so building the row does
        // not itself write a selection back to settings.
        ComboBox select = BuildSelect(devices.ToArray(), currentId, true, ApplyMicrophoneSelection);

        var rowContent = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rowContent.Children.Add(select);
        rowContent.Children.Add(BuildMicMeter());
        return BuildRowShell("Microphone", "Which input device to record from.", rowContent);
    }

    /// <summary>
    /// The "default" entry is stored as the absence of selectedMicrophoneId rather than as the
    /// literal string. Reading the key back with a null default then yields null for it.
    /// </summary>
    private void ApplyMicrophoneSelection(string value)
    {
        if (value == "default")
        {
            _settings.Remove("selectedMicrophoneId");
            return;
        }
        _settings.Set("selectedMicrophoneId", value);
    }

    // Static decorative bars rather than a live level meter.
    private FrameworkElement BuildMicMeter()
    {
        // Heights are fixed pixel values, bottom-aligned inside a 14-pixel-tall panel, so the
        // tallest bar fills it and the others rise from a shared baseline.
        double[] heights = { 6, 10, 14, 8, 5 };
        var bars = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Height = 14,
        };
        foreach (double height in heights)
        {
            bars.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 3,
                Height = height,
                RadiusX = 1,
                RadiusY = 1,
                Fill = _controlFillSecondary,
                VerticalAlignment = VerticalAlignment.Bottom,
            });
        }
        return bars;
    }

    private FrameworkElement[] BuildShortcutsPane()
    {
        // Only TwoShortcuts switches the start row to start-only wording. Every other stored value
        // is treated as the single start-and-stop shortcut.
        TriggerStyle style = _settings.Get<TriggerStyle>("triggerStyle", TriggerStyle.OneShortcut);
        bool twoShortcuts = style == TriggerStyle.TwoShortcuts;
        // "startHotkey" and "stopHotkey" are the keys AppCoordinator.AttachHotkeys rebinds from
        // at the next launch.
        var shortcutRows = new List<FrameworkElement>
        {
            BuildHotkeyRecorderRow(
                twoShortcuts ? "Start dictation" : "Start & stop dictation",
                twoShortcuts ? "Starts dictation." : "Press once to start dictating, again to stop.",
                "startHotkey", _hotkeys.SetStartHotkey, _hotkeys.ClearStartHotkey),
        };
        // The stop slot only fires in two-shortcut mode, so its recorder is shown only then.
        if (twoShortcuts)
        {
            shortcutRows.Add(BuildHotkeyRecorderRow(
                "Stop dictation", "Stops dictation and transcribes what you said.",
                "stopHotkey", _hotkeys.SetStopHotkey, _hotkeys.ClearStopHotkey));
        }

        // The default shortcut's display string is split on '+' with trimming and empty parts
        // dropped, so a string such as "Ctrl + Shift + Space" becomes three keycaps. The Esc row
        // is fixed text and cannot be edited here.
        return new FrameworkElement[]
        {
            BuildSection("Trigger", new[] { BuildTriggerStyleRow(style) }),
            BuildSection("Shortcuts", shortcutRows),
            BuildSection("Built in", new[]
            {
                BuildStaticRow("Cancel dictation", "Discards the dictation in progress.", BuildKeycapGroup(new[] { "Esc" })),
                BuildStaticRow("Default shortcut", "Used for starting dictation until you record your own.",
                    BuildKeycapGroup(_hotkeys.DefaultComboDisplay.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))),
            }),
        };
    }

    /// <summary>
    /// Because segmented rows re-render the pane after saving, switching style immediately rebuilds
    /// the Shortcuts section with or without the stop recorder.
    /// </summary>
    private FrameworkElement BuildTriggerStyleRow(TriggerStyle current)
    {
        // Any stored style other than OneShortcut displays as "Two shortcuts". Picking that label
        // stores TwoShortcuts.
        return BuildSegmentedRow(
            "Trigger style",
            "Press once to start, press again to stop — or use separate keys.",
            new[] { "One shortcut", "Two shortcuts" },
            current == TriggerStyle.OneShortcut ? "One shortcut" : "Two shortcuts",
            enabled: true,
            onChanged: value => _settings.Set(
                "triggerStyle", value == "One shortcut" ? TriggerStyle.OneShortcut : TriggerStyle.TwoShortcuts));
    }

    /// <summary>
    /// Builds one recorder row for the hotkey stored under settingsKey. onSet registers a combo
    /// with the hotkey manager and reports success, and the combo is persisted only on success, so
    /// this row never stores a combo the manager rejected. onClear unregisters the combo, after
    /// which the stored key is removed and the pane is rebuilt.
    /// </summary>
    private FrameworkElement BuildHotkeyRecorderRow(string label, string desc, string settingsKey, Func<uint, uint, bool> onSet, Action onClear)
    {
        // A missing key yields null, which selects the "Click to record" caption and hides the
        // clear button.
        HotkeyCombo? combo = _settings.Get<HotkeyCombo?>(settingsKey, null);
        var recordButton = new Button
        {
            Content = combo != null ? _hotkeys.FormatCombo(combo.Modifiers, combo.VirtualKey) : "Click to record",
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
        };
        ButtonPalette.SetPalette(recordButton,
            _controlFillDefault, _controlFillSecondary, _controlFillSecondary,
            _textPrimary, _textPrimary,
            _cardStroke);

        // Starts collapsed. BeginRecordingCombo shows it for a missing modifier or a rejected
        // combination, and hides it again when a new capture starts or a capture succeeds.
        var errorText = new TextBlock
        {
            FontSize = 11,
            Foreground = _accent,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var clearButton = new Button
        {
            Content = "\uE894",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"),
            Height = 28,
            Width = 28,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            FontSize = 12,
            Visibility = combo != null ? Visibility.Visible : Visibility.Collapsed,
        };
        ButtonPalette.SetPalette(clearButton,
            _controlFillDefault, _controlFillSecondary, _controlFillSecondary,
            _textSecondary, _textPrimary,
            _cardStroke);
        ToolTipService.SetToolTip(clearButton, "Clear shortcut");
        // Order matters: the manager is cleared first, then the stored combo. The rebuild then
        // reads the now-missing key and shows "Click to record" with the clear button hidden.
        clearButton.Click += (_, _) =>
        {
            onClear();
            _settings.Remove(settingsKey);
            RenderPane();
        };

        // Passes the combo loaded at build time as the one to restore on cancel or rejection. The
        // commit callback wraps onSet, so persistence happens only after the manager accepts the
        // combo.
        recordButton.Click += (_, _) => BeginRecordingCombo(recordButton, errorText, combo, (modifiers, key) =>
        {
            bool ok = onSet(modifiers, key);
            if (ok)
            {
                _settings.Set(settingsKey, new HotkeyCombo(modifiers, key));
            }
            return ok;
        });

        var content = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(recordButton);
        content.Children.Add(clearButton);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(content);
        stack.Children.Add(errorText);
        return BuildRowShell(label, desc, stack);
    }

    /// <summary>
    /// Puts the button into capture mode by attaching a local KeyDown handler. The handler stays
    /// attached across modifier presses and across a missing-modifier error. It detaches on Escape,
    /// on success and on rejection; being a local function lets it unsubscribe itself by reference.
    /// </summary>
    private void BeginRecordingCombo(Button button, TextBlock errorText, HotkeyCombo? previous, Func<uint, uint, bool> commit)
    {
        errorText.Visibility = Visibility.Collapsed;
        button.Content = "Press keys… (Esc to cancel)";
        // Programmatic focus is what routes the next key presses to this button's KeyDown.
        button.Focus(FocusState.Programmatic);
        button.KeyDown += HandleKeyDown;

        void HandleKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // While capturing, every key is marked handled, so none of them continues routing to
            // parent elements.
            e.Handled = true;
            if (e.Key == VirtualKey.Escape)
            {
                // Escape cancels: the handler detaches and the caption returns to the previous
                // combo or the placeholder. Any error text from a missing modifier stays as it
                // was.
                button.KeyDown -= HandleKeyDown;
                button.Content = previous != null ? _hotkeys.FormatCombo(previous.Modifiers, previous.VirtualKey) : "Click to record";
                return;
            }
            if (IsModifierKey(e.Key))
            {
                return; // wait for the non-modifier key in the combo
            }

            // Modifiers are read from the hotkey manager when the main key arrives, not from the
            // event args, and zero means none is held. Example: pressing K alone shows the error
            // and keeps listening. Ctrl+Shift+K proceeds with a non-zero modifier mask and the
            // VirtualKey value of K.
            uint modifiers = _hotkeys.GetCurrentModifiers();
            if (modifiers == 0)
            {
                errorText.Text = "Include at least one modifier (Ctrl, Alt, Shift, or Win).";
                errorText.Visibility = Visibility.Visible;
                return;
            }

            button.KeyDown -= HandleKeyDown;
            // WinRT VirtualKey values equal the Win32 virtual-key codes, so the cast yields the
            // code that is formatted and handed to the manager through commit.
            uint virtualKey = (uint)e.Key;
            if (commit(modifiers, virtualKey))
            {
                errorText.Visibility = Visibility.Collapsed;
                button.Content = _hotkeys.FormatCombo(modifiers, virtualKey);
                RenderPane(); // refreshes the clear button's visibility
            }
            else
            {
                errorText.Text = "That combination is already in use — try another.";
                errorText.Visibility = Visibility.Visible;
                button.Content = previous != null ? _hotkeys.FormatCombo(previous.Modifiers, previous.VirtualKey) : "Click to record";
            }
        }
    }

    /// <summary>
    /// Covers the generic and the left/right variants of Shift, Ctrl and Alt (Menu), plus both
    /// Windows keys. Pressing any of them alone therefore does not end capture.
    /// </summary>
    private static bool IsModifierKey(VirtualKey key) =>
        key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu
            or VirtualKey.LeftWindows or VirtualKey.RightWindows
            or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.LeftMenu or VirtualKey.RightMenu;

    private FrameworkElement[] BuildLanguagesPane()
    {
        // Falls back to "en" when the value is unset or null. If the stored code is not in
        // Languages, BuildSelect displays the first entry, English, without rewriting the setting.
        string preferred = _settings.Get<string>("preferredLanguage", "en") ?? "en";

        var activeSection = BuildSection("Active language", new[]
        {
            BuildSelectRow(
                "You dictate in",
                "Windows dictates in one language at a time today (the Mac app supports several at once).",
                Languages,
                preferred, enabled: true,
                onChanged: value => _settings.Set("preferredLanguage", value)),
        });

        // Anything other than Offline displays as "Online", and choosing "Online" stores
        // Online.
        ProcessingMode processingMode = _settings.Get<ProcessingMode>("processingMode", ProcessingMode.Online);

        // Both rows share one card. The model card goes through BuildColumnRow, so it spans the
        // full width under its header instead of sitting in the right-hand control column.
        var transcriptionSection = BuildSection("Transcription", new[]
        {
            BuildSegmentedRow(
                "Where to transcribe",
                "Offline runs fully on-device (Whisper) — no audio leaves this PC. Accuracy on Indian-language codes is lower than the cloud engine's specialized model.",
                new[] { "Online", "Offline" },
                processingMode == ProcessingMode.Offline ? "Offline" : "Online",
                enabled: true,
                onChanged: value => _settings.Set(
                    "processingMode", value == "Offline" ? ProcessingMode.Offline : ProcessingMode.Online)),
            BuildColumnRow(
                "Offline models",
                "Downloads the Whisper base model once for fully on-device, offline transcription — no audio leaves this PC.",
                BuildModelCard()),
        });

        return new FrameworkElement[] { activeSection, transcriptionSection };
    }

    /// <summary>
    /// Derives the card from the model manager's current state. Ready and Downloading disable the
    /// action, Failed offers Retry, and any other state falls to the default arm, which offers
    /// Download with a size badge. The card is rebuilt on each Changed event, so the byte count in
    /// the title refreshes only as often as the manager raises Changed.
    /// </summary>
    private FrameworkElement BuildModelCard()
    {
        (string title, string? sub, string action, bool canAct) = _models.State switch
        {
            ModelDownloadState.Ready => ("Offline model ready", null, "Ready", false),
            ModelDownloadState.Downloading => ($"Downloading offline model… {FormatBytes(_models.DownloadedBytes)} so far", null, "Downloading…", false),
            ModelDownloadState.Failed => ("Download failed — check your connection and try again", null, "Retry", true),
            _ => ("Offline model (Whisper base)", "~142 MB", "Download", true),
        };

        var iconWell = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(8),
            Background = _lavender,
            Margin = new Thickness(0, 0, 16, 0),
            Child = new Microsoft.UI.Xaml.Controls.FontIcon
            {
                Glyph = "\uE896",
                FontSize = 20,
                Foreground = _textPrimary,
            },
        };

        var textStack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        var nameRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        nameRow.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        if (sub != null)
        {
            nameRow.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background = _controlFillSecondary,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 1),
                Child = new TextBlock { Text = sub, FontFamily = _mono, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = _textTertiary },
            });
        }
        textStack.Children.Add(nameRow);

        // The bar is indeterminate; the only concrete progress figure is the downloaded byte count
        // shown in the title.
        if (_models.State == ModelDownloadState.Downloading)
        {
            textStack.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 220, HorizontalAlignment = HorizontalAlignment.Left });
        }

        var actionButton = new Button
        {
            Content = action,
            Height = 32,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(4),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            BorderThickness = new Thickness(1),
            IsEnabled = canAct,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ButtonPalette.SetPalette(
            actionButton,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            _controlFillSecondary,
            _controlFillSecondary,
            _textPrimary,
            _textPrimary,
            _cardStroke);
        // The returned task is discarded. Exceptions are caught inside DownloadModelAsync, and the
        // button is already disabled in the states where a click would do nothing.
        actionButton.Click += (_, _) => DownloadModelAsync();

        // Icon and button columns size to their content, and the text column takes the remaining
        // width between them.
        var contentGrid = new Grid();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(iconWell, 0);
        Grid.SetColumn(textStack, 1);
        Grid.SetColumn(actionButton, 2);
        contentGrid.Children.Add(iconWell);
        contentGrid.Children.Add(textStack);
        contentGrid.Children.Add(actionButton);

        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _cardBackground,
            BorderBrush = _cardStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 16, 18, 16),
            Child = contentGrid,
        };
    }

    /// <summary>
    /// Returns at once if a download is running or the model is ready, so only the remaining
    /// states, including Failed, start EnsureReadyAsync.
    /// </summary>
    private async System.Threading.Tasks.Task DownloadModelAsync()
    {
        if (_models.State is ModelDownloadState.Downloading or ModelDownloadState.Ready)
        {
            return;
        }
        try
        {
            await _models.EnsureReadyAsync();
        }
        catch (Exception)
        {
            // Surfaced via WhisperModelManager.State == Failed + the card's Retry affordance.
        }
    }

    /// <summary>
    /// Sizes under one mebibyte show as whole kilobytes and larger ones as whole megabytes, both
    /// rounded by F0. Example: 500,000 bytes gives 500,000 / 1,024 ≈ 488.3, shown as "488 KB".
    /// 1,500,000 bytes gives 1,500,000 / 1,048,576 ≈ 1.43, shown as "1 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double mb = 1024.0 * 1024;
        return bytes < mb ? $"{bytes / 1024.0:F0} KB" : $"{bytes / mb:F0} MB";
    }

    /// <summary>
    /// Lays out the add form, then a header with the term count, then either an empty-state line or
    /// one row per term in stored order. Newest additions appear first because the add handler
    /// inserts them at the front.
    /// </summary>
    private FrameworkElement[] BuildVocabularyPane()
    {
        List<VocabularyTerm> terms = VocabularyTerms();
        var children = new List<FrameworkElement>
        {
            BuildVocabularyAddSection(),
        };

        var listStack = new StackPanel { Spacing = 8 };
        listStack.Children.Add(new TextBlock
        {
            Text = $"YOUR TERMS · {terms.Count}",
            FontFamily = _mono,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = _textTertiary,
            Margin = new Thickness(4, 0, 0, 0),
        });

        if (terms.Count == 0)
        {
            listStack.Children.Add(new TextBlock
            {
                Text = "No terms yet — add names, jargon, or acronyms above.",
                FontSize = 13,
                Foreground = _textSecondary,
            });
        }
        else
        {
            var itemsStack = new StackPanel { Spacing = 6 };
            foreach (VocabularyTerm term in terms)
            {
                itemsStack.Children.Add(BuildVocabularyItemRow(term));
            }
            listStack.Children.Add(itemsStack);
        }

        children.Add(listStack);
        return children.ToArray();
    }

    /// <summary>
    /// Builds the add form. The language combo holds display names only and is mapped back to codes
    /// on click, with "All languages" as its last item.
    /// </summary>
    private FrameworkElement BuildVocabularyAddSection()
    {
        var termBox = new TextBox
        {
            PlaceholderText = "e.g. Aryavrat, Bhojendra, Adrak chai",
            Width = 280,
            CornerRadius = new CornerRadius(4),
        };
        var langCombo = new ComboBox
        {
            MinWidth = 130,
            CornerRadius = new CornerRadius(4),
        };
        foreach ((_, string name) in Languages)
        {
            langCombo.Items.Add(name);
        }
        langCombo.Items.Add("All languages");
        // Index 0 is the first language in the table, so new terms default to English unless
        // another entry is picked.
        langCombo.SelectedIndex = 0;

        var addButton = new Button
        {
            Content = "Add",
            Height = 34,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(4),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            BorderThickness = new Thickness(0),
        };
        ButtonPalette.SetPalette(
            addButton,
            _accent, _accentHover, _accentPressed,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent));
        addButton.Click += (_, _) =>
        {
            // Input that is empty after trimming is ignored, so nothing is saved and no re-render
            // happens.
            string term = termBox.Text.Trim();
            if (term.Length == 0)
            {
                return;
            }
            // Maps the chosen name back to its code. When no name matches, as with "All
            // languages", FirstOrDefault on the tuple array returns a default tuple whose Code is
            // null, and ?? turns that into "all".
            string langName = langCombo.SelectedItem as string ?? "All languages";
            string code = Languages.FirstOrDefault(l => l.Name == langName).Code ?? "all";
            List<VocabularyTerm> current = VocabularyTerms();
            // Comma-separated input becomes several terms, each trimmed, with empty pieces
            // dropped. Each one is inserted at index 0, so the batch ends up reversed at the top.
            // Example: "Foo, , Bar" with Hindi selected gives [Bar/hi, Foo/hi, then the existing
            // terms]. An identical term already stored is added again as another entry.
            foreach (string part in term.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                current.Insert(0, new VocabularyTerm(part, code));
            }
            // Saving has to come before RenderNav and RenderPane, because both read the terms back
            // from settings.
            SaveVocabularyTerms(current);
            termBox.Text = "";
            RenderNav();
            RenderPane();
        };

        var inputRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        inputRow.Children.Add(termBox);
        inputRow.Children.Add(langCombo);
        inputRow.Children.Add(addButton);

        var innerStack = new StackPanel { Spacing = 8 };
        innerStack.Children.Add(inputRow);
        innerStack.Children.Add(new TextBlock
        {
            Text = "Not yet sent to the transcription engine — local only, for now.",
            FontSize = 11,
            Foreground = _textSecondary,
        });
        innerStack.Children.Add(new TextBlock
        {
            Text = "Tip: paste a comma-separated list to add multiple at once.",
            FontSize = 11,
            Foreground = _textSecondary,
        });

        var wrapper = new StackPanel { Spacing = 8 };
        wrapper.Children.Add(new TextBlock
        {
            Text = "ADD A TERM",
            FontFamily = _mono,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = _textTertiary,
            Margin = new Thickness(4, 0, 0, 0),
        });
        wrapper.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _controlFillSecondary,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 14, 18, 14),
            Child = innerStack,
        });
        return wrapper;
    }

    /// <summary>
    /// Shows the term, its language code upper-cased ("hi" becomes "HI", "all" becomes "ALL") and a
    /// delete button.
    /// </summary>
    private FrameworkElement BuildVocabularyItemRow(VocabularyTerm term)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var termLabel = new TextBlock
        {
            Text = term.Term,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(termLabel, 0);

        var langPill = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _controlFillSecondary,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
            Child = new TextBlock
            {
                Text = term.Language.ToUpperInvariant(),
                FontFamily = _mono,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = _textTertiary,
            },
        };
        Grid.SetColumn(langPill, 1);

        var deleteButton = new Button
        {
            Content = new Microsoft.UI.Xaml.Controls.SymbolIcon(Symbol.Delete),
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            FontSize = 11,
        };
        ButtonPalette.SetPalette(
            deleteButton,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
            _accentTint,
            _accentTint,
            _textSecondary,
            _accent,
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent));
        deleteButton.Click += (_, _) =>
        {
            List<VocabularyTerm> current = VocabularyTerms();
            // Deletion matches on term text and language code, not on the row object. Every stored
            // duplicate of that exact pair is removed together, while the same term under another
            // language stays.
            current.RemoveAll(t => t.Term == term.Term && t.Language == term.Language);
            SaveVocabularyTerms(current);
            RenderNav();
            RenderPane();
        };
        Grid.SetColumn(deleteButton, 2);

        grid.Children.Add(termLabel);
        grid.Children.Add(langPill);
        grid.Children.Add(deleteButton);

        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _cardBackground,
            BorderBrush = _cardStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 10, 14, 10),
            Child = grid,
        };
    }

    /// <summary>
    /// Always returns a non-null list, substituting an empty one when the key is missing or reads
    /// back null. Callers change the list they get and pass it to SaveVocabularyTerms; nothing is
    /// persisted until that call.
    /// </summary>
    private List<VocabularyTerm> VocabularyTerms() =>
        _settings.Get<List<VocabularyTerm>>("vocabularyTerms", new List<VocabularyTerm>()) ?? new List<VocabularyTerm>();

    private void SaveVocabularyTerms(List<VocabularyTerm> terms)
    {
        _settings.Set("vocabularyTerms", terms);
    }

    private FrameworkElement[] BuildPrivacyPane()
    {
        // The count and audio size used in the erase row's text are read when the pane is built.
        // EraseAllDataAsync re-renders after deleting so they are read again.
        RecordingsStore store = _coordinator.Store;
        int recordingCount = store.Recordings.Count;
        string audioSize = FormatFileSize(store.TotalAudioBytes);

        // Values are day counts held as strings to fit the select's string values, and onChanged
        // parses them back to int. "0" means never delete.
        var retentionOptions = new[] { ("0", "Never"), ("7", "After 7 days"), ("30", "After 30 days"), ("90", "After 90 days") };
        // A missing or null setting reads as 0. A stored number outside 0, 7, 30 and 90 matches no
        // option, so the select shows the first one, Never, without rewriting the setting.
        string retentionValue = (_settings.Get<int?>("audioRetentionDays", 0) ?? 0).ToString();

        // The erase description pluralises from the count: 1 gives "1 transcript", while 0 or 3
        // give "0 transcripts" or "3 transcripts". The diagnostics row is built disabled with no
        // handler.
        return new FrameworkElement[]
        {
            BuildSection("Data", new[]
            {
                BuildSelectRow(
                    "Auto-delete audio",
                    "Transcripts are always kept; audio can be auto-removed after the chosen period.",
                    retentionOptions, retentionValue, enabled: true,
                    onChanged: value => _settings.Set("audioRetentionDays", int.Parse(value))),
                BuildToggleRow("Send anonymous diagnostics", "Coming soon.", false, enabled: false, onChanged: null),
            }),
            BuildSection("Danger zone", new[]
            {
                BuildButtonRow(
                    "Erase all transcripts & audio",
                    $"Permanently deletes {recordingCount} transcript{(recordingCount == 1 ? "" : "s")} and {audioSize} of audio. Cannot be undone.",
                    "Erase all data…",
                    danger: true,
                    onClick: () => EraseAllDataAsync()),
                BuildButtonRow(
                    "Sign out",
                    "You'll need to sign in again to use cloud transcription.",
                    "Sign out",
                    danger: false,
                    onClick: () => _account.SignOutAsync("userInitiated")),
            }),
        };
    }

    /// <summary>
    /// Erases only after the user picks the primary button. DefaultButton is Close, so pressing
    /// Enter cancels, and any other dismissal also returns a non-Primary result that leaves the
    /// data untouched.
    /// </summary>
    private async System.Threading.Tasks.Task EraseAllDataAsync()
    {
        var confirm = new ContentDialog
        {
            Title = "Erase all transcripts & audio?",
            Content = "This permanently deletes every recording and transcript on this device. This can't be undone.",
            PrimaryButtonText = "Erase everything",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
        };
        if (await confirm.ShowAsync() == ContentDialogResult.Primary)
        {
            _coordinator.Store.DeleteAll();
            // The rebuild re-reads the recording count and audio total from the store for the
            // erase row's text.
            RenderPane();
        }
    }

    /// <summary>
    /// Uses three bands with whole-number rounding: 512 gives "512 B", 2,048 gives "2 KB" and
    /// 5,242,880 gives "5 MB". Unlike FormatBytes, it has a separate band for bytes under one
    /// kilobyte.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:F0} KB";
        }
        return $"{bytes / (1024.0 * 1024):F0} MB";
    }

    // ---------- Shell / row/control builders ----------

    private FrameworkElement BuildSection(string title, IReadOnlyList<FrameworkElement> rows)
    {
        // Each row gets a bottom divider except the last, so a card with three rows shows two
        // dividers and none against the card's own bottom edge. A row element can sit in only one
        // section, since a XAML element can have only one parent.
        var rowsStack = new StackPanel();
        for (var i = 0; i < rows.Count; i++)
        {
            rowsStack.Children.Add(WrapRowWithDivider(rows[i], isLast: i == rows.Count - 1));
        }

        // The section title is upper-cased in the mono font, above a rounded card whose horizontal
        // padding insets every row.
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontFamily = _mono,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = _textTertiary,
            Margin = new Thickness(4, 0, 0, 0),
        });
        section.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _cardBackground,
            BorderBrush = _cardStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 0, 18, 0),
            Child = rowsStack,
        });
        return section;
    }

    private FrameworkElement WrapRowWithDivider(FrameworkElement row, bool isLast)
    {
        return new Microsoft.UI.Xaml.Controls.Border
        {
            BorderBrush = _cardStroke,
            BorderThickness = new Thickness(0, 0, 0, isLast ? 0 : 1),
            Child = row,
        };
    }

    private FrameworkElement BuildRowShell(string label, string desc, FrameworkElement control)
    {
        // Two columns: the label and description take the remaining width, and the control column
        // sizes to its content. The shell overrides the control's alignment to right and
        // vertically centred, whatever the caller set.
        var grid = new Grid { Padding = new Thickness(0, 14, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        textStack.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(desc))
        {
            // The description is capped at 420 wide, so long text wraps beside the control instead
            // of crowding it. An empty or null description adds no second line.
            textStack.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 12,
                Foreground = _textSecondary,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
            });
        }
        Grid.SetColumn(textStack, 0);
        grid.Children.Add(textStack);

        control.VerticalAlignment = VerticalAlignment.Center;
        control.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);

        return grid;
    }

    private FrameworkElement BuildColumnRow(string label, string desc, FrameworkElement content)
    {
        // Unlike BuildRowShell, this puts the content below the header at full width, and the
        // description has no width cap.
        var stack = new StackPanel { Spacing = 10, Padding = new Thickness(0, 14, 0, 14) };
        var header = new StackPanel { Spacing = 3 };
        header.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(desc))
        {
            header.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 12,
                Foreground = _textSecondary,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        stack.Children.Add(header);
        stack.Children.Add(content);
        return stack;
    }

    private FrameworkElement BuildToggleRow(string label, string desc, bool value, bool enabled, Action<bool>? onChanged)
    {
        // A null onChanged is tolerated through the ?. call, which the disabled diagnostics row
        // relies on. BuildToggleControl also skips wiring the event when the row is disabled.
        return BuildRowShell(label, desc, BuildToggleControl(value, enabled, v => onChanged?.Invoke(v)));
    }

    private FrameworkElement BuildSegmentedRow(string label, string desc, string[] options, string current, bool enabled, Action<string> onChanged)
    {
        return BuildRowShell(label, desc, BuildSegmentedControl(options, current, enabled, value =>
        {
            onChanged?.Invoke(value);
            RenderPane(); // segmented state changes need a full re-render to reflect the new selection
        }));
    }

    private FrameworkElement BuildSelectRow(string label, string desc, (string Value, string Label)[] options, string current, bool enabled, Action<string> onChanged)
    {
        // Tuples match by position, so the Languages (Code, Name) pairs serve directly as (Value,
        // Label).
        return BuildRowShell(label, desc, BuildSelect(options, current, enabled, value => onChanged?.Invoke(value)));
    }

    private FrameworkElement BuildStaticRow(string label, string desc, FrameworkElement trailing)
    {
        return BuildRowShell(label, desc, trailing);
    }

    private FrameworkElement BuildButtonRow(string label, string desc, string buttonText, bool danger, Action onClick)
    {
        // With danger set, the shared danger palette is used; otherwise the button gets a neutral
        // transparent style. Async callers are wrapped as an Action, so their tasks are started
        // and not awaited here.
        var button = new Button
        {
            Content = buttonText,
            Height = 32,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(4),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            BorderThickness = new Thickness(1),
        };
        if (danger)
        {
            ButtonPalette.ApplyDangerPalette(button);
        }
        else
        {
            ButtonPalette.SetPalette(button,
                new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
                _controlFillSecondary,
                _controlFillSecondary,
                _textPrimary,
                _textPrimary,
                _cardStroke);
        }
        button.Click += (_, _) => onClick();
        return BuildRowShell(label, desc, button);
    }

    private FrameworkElement BuildKeycapGroup(IEnumerable<string> keys)
    {
        // Each key becomes its own small cap inside one outer bordered pill. An empty key sequence
        // yields an empty pill.
        var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4 };
        foreach (string key in keys)
        {
            stack.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background = _controlFillSecondary,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Child = new TextBlock { Text = key, FontFamily = _mono, FontSize = 11, FontWeight = FontWeights.Bold },
            });
        }
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _controlFillDefault,
            BorderBrush = _cardStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 4, 6, 4),
            Child = stack,
        };
    }

    private FrameworkElement BuildToggleControl(bool initialValue, bool enabled, Action<bool> onChanged)
    {
        // IsOn is set in the initializer before Toggled is subscribed, so constructing the switch
        // does not call onChanged. Empty On and Off content removes the switch's default text
        // labels.
        var toggle = new ToggleSwitch { IsOn = initialValue, IsEnabled = enabled, OnContent = "", OffContent = "" };
        if (enabled)
        {
            toggle.Toggled += (_, _) => onChanged(toggle.IsOn);
        }
        return toggle;
    }

    private FrameworkElement BuildSegmentedControl(string[] options, string current, bool enabled, Action<string> onChanged)
    {
        // Creates one button per option. The option equal to current gets the filled look, and the
        // rest stay transparent with secondary text. Buttons do not restyle themselves on click,
        // so the caller's re-render is what moves the highlight.
        var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 2 };
        foreach (string option in options)
        {
            bool isSelected = option == current;
            var segment = new Button
            {
                Content = option,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                IsEnabled = enabled,
            };
            // A new transparent brush per segment, shared by that segment's unused palette slots.
            var clear = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent);
            if (isSelected)
            {
                ButtonPalette.SetPalette(segment,
                    _controlFillDefault, _controlFillDefault, _controlFillDefault,
                    _textPrimary, _textPrimary,
                    clear);
            }
            else
            {
                ButtonPalette.SetPalette(segment,
                    clear, clear, clear,
                    _textSecondary, _textPrimary,
                    clear);
            }
            if (enabled)
            {
                // The lambda captures this iteration's option, so each segment reports its own
                // label.
                segment.Click += (_, _) => onChanged?.Invoke(option);
            }
            stack.Children.Add(segment);
        }
        // A disabled group has no click handlers and is dimmed to half opacity as a whole.
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = _controlFillSecondary,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3),
            Child = stack,
            Opacity = enabled ? 1.0 : 0.5,
        };
    }

    private ComboBox BuildSelect((string Value, string Label)[] options, string currentValue, bool enabled, Action<string> onChanged)
    {
        // Item Content is the label and Tag holds the stored value. SelectionChanged is wired only
        // after SelectedIndex is set, so the initial selection does not fire onChanged.
        var combo = new ComboBox
        {
            MinWidth = 190,
            IsEnabled = enabled,
            CornerRadius = new CornerRadius(4),
        };
        foreach ((string value, string label) in options)
        {
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        // Example: with the retention options and currentValue "30", the match is at index 2. A
        // value matching nothing gives -1, and the select then shows the first option.
        int index = Array.FindIndex(options, o => o.Value == currentValue);
        combo.SelectedIndex = index >= 0 ? index : 0;
        if (enabled)
        {
            combo.SelectionChanged += (_, _) =>
            {
                // Only items carrying a string Tag report a change; a selection cleared to null is
                // ignored.
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string value)
                {
                    onChanged?.Invoke(value);
                }
            };
        }
        return combo;
    }
}
