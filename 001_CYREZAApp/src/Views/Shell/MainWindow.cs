/*
 * Hosts the main window: a navigation view that swaps between three page objects created once,
 * plus a pane footer built in code. The constructor sizes and centres the window and applies the
 * taskbar and theme settings. It then builds the pages and shows the transcripts page. Next it
 * caches theme brushes and the version text, which the footer builders read through null-forgiving
 * dereferences, and only then does the first footer render. Opening or closing the pane clears the
 * footer and rebuilds it in the expanded or collapsed layout. NavigateTo changes only the selected
 * item, and OnNavSelectionChanged maps a selected item's tag to one of the stored pages.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CYREZA.App.Design;
using CYREZA.App.Views.Settings;
using CYREZA.App.Views.Stats;
using CYREZA.App.Views.Transcripts;
using CYREZA.Core.Account;
using CYREZA.Core.App;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Recording;
using CYREZA.Core.Settings;
using CYREZA.Core.Transcription;
using CYREZA.Core.Update;

namespace CYREZA.App.Views.Shell;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pages live as long as the window, so switching tabs reassigns the same instances and keeps
    /// their state instead of constructing new ones.
    /// </summary>
    private readonly TranscriptsPage _transcriptsPage;
    private readonly StatsPage _statsPage;
    private readonly SettingsPage _settingsPage;
    /// <summary>
    /// Read on every footer render to decide whether a profile entry is shown.
    /// </summary>
    private readonly AccountService _account;
    /// <summary>
    /// Empty until CacheFooterResources runs, so the About text depends on that call having
    /// happened first.
    /// </summary>
    private string _versionString = "";

    // Cached footer resources (populated on window init, accessed on every nav expand/collapse).
    private Brush? _textPrimary;
    private Brush? _textSecondary;
    /// <summary>
    /// Lavender fills the avatar circle; butter fills the plan pill on the profile card.
    /// </summary>
    private Brush? _lavender;
    private Brush? _butter;
    private Brush? _controlFillSecondary;

    /// <summary>
    /// The window keeps only the account service for itself; the other services are handed straight
    /// to the pages.
    /// </summary>
    public MainWindow(
        AppCoordinator coordinator,
        IHotkeyManager hotkeys,
        AccountService account,
        ISettingsStore settings,
        ILaunchAtLoginService launchAtLogin,
        WhisperModelManager models,
        IMicrophoneCatalog microphones,
        IWaveformExtractor waveforms,
        UpdateService updates)
    {
        InitializeComponent();
        this.Title = "Speech to Note";
        _account = account;
        WindowChrome.ApplyStandardChrome(this, AppTitleBar);
        // Logical size; ResizeAndCenter converts it to physical pixels and centres it in the
        // display's work area.
        ResizeAndCenter(1280, 800);

        // Apply "Hide from taskbar" preference (default off - window appears in taskbar like a native app).
        WinUIEx.WindowExtensions.GetAppWindow(this).IsShownInSwitchers =
            !settings.Get("hideTaskbarIcon", defaultValue: false);

        // Apply theme preference: "System" tracks the OS theme (RequestedTheme=Default),
        // "Light" forces light, "Dark" forces dark.
        RootGrid.RequestedTheme = settings.Get("appTheme", defaultValue: "System") switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };

        // Each page receives this window along with the services it needs.
        _transcriptsPage = new TranscriptsPage(this, coordinator, hotkeys, waveforms);
        _statsPage = new StatsPage(this, coordinator);
        _settingsPage = new SettingsPage(
            window: this,
            settings: settings,
            account: account,
            coordinator: coordinator,
            hotkeys: hotkeys,
            launchAtLogin: launchAtLogin,
            models: models,
            microphones: microphones,
            updates: updates);

        // Content is assigned directly as well as selecting the item, so the transcripts page
        // appears without relying on the selection handler.
        NavView.SelectedItem = NavTranscripts;
        NavView.Content = _transcriptsPage;

        // Must precede the first RenderFooter; otherwise the cached brushes are still null when
        // the builders dereference them.
        CacheFooterResources();
        // The handlers pass a fixed flag instead of reading IsPaneOpen, so each event renders the
        // layout the pane is moving to.
        NavView.PaneOpening += (_, _) => RenderFooter(expanded: true);
        NavView.PaneClosing += (_, _) => RenderFooter(expanded: false);
        // The first render matches whatever state the pane starts in.
        RenderFooter(NavView.IsPaneOpen);
    }

    /// <summary>
    /// Resolve the footer brushes and the version string once at window init.
    /// </summary>
    private void CacheFooterResources()
    {
        // Read for the theme RootGrid forces, not the app's; indexing throws if a key is absent
        // from the app resources, so each key must be defined there.
        var resources = new ThemeResources(this);
        // Each cast also throws if the resource exists but is not a Brush.
        _textPrimary          = (Brush)resources["TextFillColorPrimaryBrush"];
        _textSecondary        = (Brush)resources["TextFillColorSecondaryBrush"];
        _lavender             = (Brush)resources["CYREZALavenderBrush"];
        _butter               = (Brush)resources["CYREZAButterBrush"];
        _controlFillSecondary = (Brush)resources["ControlFillColorSecondaryBrush"];
        // For example, a current version of 1.2.0 becomes "v1.2.0", shown in the About entry as
        // "Windows · v1.2.0".
        _versionString = $"v{AppVersion.Current}";
    }

    /// <summary>
    /// Build the pane-footer UI from scratch each time the pane opens or closes.
    ///  - Collapsed: 32pt icon-only buttons.
    ///  - Expanded:  icon plus meta text.
    /// Each entry carries its detail card as a ToolTip; clicking an entry opens settings.
    /// </summary>
    private void RenderFooter(bool expanded)
    {
        // Every render starts from an empty panel and creates fresh buttons and click handlers, so
        // entries never accumulate across toggles.
        FooterPanel.Children.Clear();
        // NaN lets the expanded panel size to its layout; collapsed, it is pinned to 48 wide and
        // aligned left.
        FooterPanel.Width  = expanded ? double.NaN : 48;
        FooterPanel.HorizontalAlignment = expanded ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

        // With no profile, only the About entry is rendered.
        var profile = _account.CurrentProfile;
        if (profile is not null)
        {
            var profileButton = BuildFooterEntry(
                icon: BuildAvatarCircle(profile),
                expanded: expanded,
                expandedMeta: BuildProfileExpandedMeta(profile),
                detailCard: BuildProfileDetailCard(profile),
                foreground: _textPrimary!);
            FooterPanel.Children.Add(profileButton);
        }

        // The About entry is always added, after the profile entry when there is one.
        var infoButton = BuildFooterEntry(
            icon: BuildInfoCircle(),
            expanded: expanded,
            expandedMeta: BuildAboutExpandedMeta(),
            detailCard: BuildAboutDetailCard(),
            foreground: _textSecondary!);
        FooterPanel.Children.Add(infoButton);
    }

    /// <summary>
    /// One footer entry: a Button laid out as icon-only (collapsed) or icon + meta (expanded),
    /// with the detail card as its ToolTip.
    /// </summary>
    private Button BuildFooterEntry(FrameworkElement icon, bool expanded, FrameworkElement? expandedMeta,
                                    FrameworkElement detailCard, Brush foreground)
    {
        var content = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center
        };
        content.Children.Add(icon);
        // When collapsed, the meta element built by the caller is simply not attached, leaving the
        // icon alone.
        if (expanded && expandedMeta is not null) content.Children.Add(expandedMeta);

        var button = new Button
        {
            Content = content,
            Padding            = expanded ? new Thickness(14, 6, 10, 6) : new Thickness(0),
            CornerRadius       = new CornerRadius(expanded ? 8 : 16),
            BorderThickness    = new Thickness(0),
            HorizontalAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            HorizontalContentAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // A 32x32 button with a corner radius of 16 and zero padding renders as a circle around
        // the 32pt icon.
        if (!expanded) { button.Width = 32; button.Height = 32; }

        var transparent = new SolidColorBrush(Colors.Transparent);
        // Hover and pressed share one fill, and the foreground stays the same on hover, so only
        // the background reacts.
        ButtonPalette.SetPalette(button,
            background:           transparent,
            backgroundHover:      _controlFillSecondary!,
            backgroundPressed:    _controlFillSecondary!,
            foreground:           foreground,
            foregroundHover:      foreground,
            border:               transparent);

        // The card is built by separate builder calls, so it has its own elements and shares none
        // with the button content.
        ToolTipService.SetToolTip(button, detailCard);
        // Both the profile and About entries lead to the settings pane.
        button.Click += (_, _) => NavigateTo(ShellPane.Settings);
        return button;
    }

    /// <summary>Circular avatar with user initials (32pt, lavender).</summary>
    private FrameworkElement BuildAvatarCircle(UserProfile profile)
    {
        var border = new Border
        {
            Width  = 32, Height = 32,
            CornerRadius = new CornerRadius(16),
            Background   = _lavender!,
        };
        var text = new TextBlock
        {
            Text = InitialsFor(profile.Name, profile.Email),
            FontSize   = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.ExtraBold,
            Foreground = _textPrimary!,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center
        };
        border.Child = text;
        return border;
    }

    /// <summary>Circular info badge (32pt).</summary>
    private FrameworkElement BuildInfoCircle()
    {
        var border = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = _controlFillSecondary!,
        };
        var icon = new FontIcon
        {
            Glyph = "\uE946", FontSize = 14,
            Foreground = _textSecondary!,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center
        };
        border.Child = icon;
        return border;
    }

    private FrameworkElement BuildProfileExpandedMeta(UserProfile profile)
    {
        var stack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        // Falls back to the email as the headline when the name is null or empty; the second line
        // always shows the email.
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(profile.Name) ? profile.Email : profile.Name,
            FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            MaxWidth = 130,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(new TextBlock
        {
            Text = profile.Email, FontSize = 10, Foreground = _textSecondary!,
            MaxWidth = 130, TextTrimming = TextTrimming.CharacterEllipsis
        });
        return stack;
    }

    private FrameworkElement BuildAboutExpandedMeta()
    {
        var stack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "About", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = $"Windows · {_versionString}", FontSize = 10, Foreground = _textSecondary!
        });
        return stack;
    }

    /// <summary>Profile detail card shown via ToolTip.</summary>
    private FrameworkElement BuildProfileDetailCard(UserProfile profile)
    {
        var stack = new StackPanel {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4)
        };
        stack.Children.Add(BuildAvatarCircle(profile));
        stack.Children.Add(BuildProfileExpandedMeta(profile));

        // Any plan other than Free gets a pill; its label is PlanDisplayName upper-cased, or "PRO"
        // when that is null, so a display name "Team" shows "TEAM".
        if (profile.Plan != UserPlan.Free)
        {
            var pill = new Border
            {
                Background = _butter!,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            pill.Child = new TextBlock
            {
                Text = (profile.PlanDisplayName ?? "PRO").ToUpperInvariant(),
                FontSize = 9,
                FontWeight = Microsoft.UI.Text.FontWeights.ExtraBold,
                Foreground = _textPrimary!
            };
            stack.Children.Add(pill);
        }
        return stack;
    }

    /// <summary>About detail card shown via ToolTip.</summary>
    private FrameworkElement BuildAboutDetailCard()
    {
        var stack = new StackPanel {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4)
        };
        stack.Children.Add(BuildInfoCircle());
        stack.Children.Add(BuildAboutExpandedMeta());
        return stack;
    }

    /// <summary>
    /// Uses the name unless it is null or whitespace, else the email. Examples: "Jane Doe" gives
    /// "JD"; "jane q doe" gives "JQ"; the single word "Sam" gives "SA"; "A" gives "A"; an empty
    /// source gives "?".
    /// </summary>
    private static string InitialsFor(string name, string email)
    {
        var source = string.IsNullOrWhiteSpace(name) ? email : name;
        var parts = source.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first letters of the first two space-separated words are used; later words are
        // ignored.
        if (parts.Length >= 2) return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
        // With fewer than two words, this takes the first one or two characters of the whole
        // source, not of a trimmed word.
        return source.Length > 0 ? source[..Math.Min(2, source.Length)].ToUpperInvariant() : "?";
    }

    /// <summary>
    /// Unknown pane values fall back to transcripts; the content swap happens in
    /// OnNavSelectionChanged, not here.
    /// </summary>
    public void NavigateTo(ShellPane pane)
    {
        NavView.SelectedItem = pane switch
        {
            ShellPane.Stats => NavStats,
            ShellPane.Settings => NavSettings,
            _ => NavTranscripts
        };
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // A null selection or an item without a string Tag leaves the current content unchanged;
        // an unrecognised tag shows transcripts.
        if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag)
        {
            NavView.Content = tag switch
            {
                "Stats" => _statsPage,
                "Settings" => _settingsPage,
                _ => _transcriptsPage
            };
        }
    }


    /// <summary>
    /// Sizes are logical units scaled to physical pixels for AppWindow. Before the window has a
    /// XamlRoot the scale comes from the window's DPI; at 100 % 1280x800 stays 1280x800, at scale
    /// 1.5 it becomes 1920x1200.
    /// </summary>
    private void ResizeAndCenter(int width, int height)
    {
        var appWindow = WinUIEx.WindowExtensions.GetAppWindow(this);
        // Prefers the XamlRoot scale once content is attached, otherwise the window's DPI scale.
        var scale = Content?.XamlRoot?.RasterizationScale ?? this.DisplayScale();
        // Rounds before truncating, so 1280 at scale 1.25 gives exactly 1600 and 800 gives 1000.
        var scaledW = (int)Math.Round(width * scale);
        var scaledH = (int)Math.Round(height * scale);

        appWindow.Resize(new Windows.Graphics.SizeInt32(scaledW, scaledH));

        // Falls back to the primary display's work area if the window is not yet on a display.
        var area = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Integer centring, for example a work area at X 0 and 1920 wide with a 1600-wide window
        // gives x = 160; a window wider than the area gets a negative offset and extends past both
        // edges.
        var x = area.X + (area.Width - scaledW) / 2;
        var y = area.Y + (area.Height - scaledH) / 2;
        appWindow.Move(new Windows.Graphics.PointInt32(x, y));
    }

}
