/*
 * Runs a first-run setup window in which every navigation click or service event ends in a redraw:
 * Render reads the current step from OnboardingCoordinator, shows that step's body, hides the rest
 * and fills headline, footer and progress bars. Account, pipeline and model-download events are
 * re-entered through DispatcherQueue before any control is touched, and each one redraws only if
 * its own step is showing. Per-step state, such as whether launch-at-login was defaulted, whether
 * the language list is filled and whether a test dictation finished, lives in private flags that
 * survive moving back and forth. Closing the window detaches every handler the constructor
 * attached; Finish closes it and then calls the caller's callback.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CYREZA.App.Design;
using CYREZA.Core.Account;
using CYREZA.Core.App;
using CYREZA.Core.Settings;
using CYREZA.Core.Transcription;
using CYREZA.Core.Hotkeys;
using CYREZA.Platform.Windows.Hotkeys;
using WinUIEx;

namespace CYREZA.App.Onboarding;

/// <summary>
/// First-run onboarding wizard. Pure UI over the existing domain services: account
/// (AccountService), hotkey (IHotkeyManager), preferences (ISettingsStore /
/// ILaunchAtLoginService) and the dictation pipeline (AppCoordinator).
///
/// It never introduces a second machine: Continue/Skip only swap which step's content is
/// shown, and the Try-It phase reuses AppCoordinator's own recording, transcription and
/// cleanup — the wizard just renders the coordinator's current phase on its Try-It page.
/// </summary>
public sealed partial class OnboardingWindow : Window
{
    /// <summary>
    /// The window never sets a step directly; it calls Advance or Back and then Render.
    /// </summary>
    private readonly OnboardingCoordinator _coordinator = new();
    private readonly AccountService _account;
    private readonly AppCoordinator _appCoordinator;
    private readonly IHotkeyManager _hotkeys;
    private readonly ISettingsStore _settings;
    private readonly ILaunchAtLoginService _launchAtLogin;
    private readonly WhisperModelManager _models;
    /// <summary>
    /// Invoked only from Finish, so closing the window by other means does not call it.
    /// </summary>
    private readonly Action _onFinish;
    /// <summary>
    /// Half-second tick refreshes the elapsed-time pill while a recording is live; RenderTryItStep
    /// starts and stops it, and the Closed handler stops it too.
    /// </summary>
    private readonly DispatcherTimer _tryItTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// The array order is the combo box order, and RenderLanguageStep relies on this: an index
    /// found here is used directly as the combo's SelectedIndex.
    /// </summary>
    private static readonly (string Code, string Label)[] Languages =
    {
        ("en", "English"), ("hi", "Hindi"), ("es", "Spanish"), ("fr", "French"), ("de", "German"),
        ("pt", "Portuguese"), ("ja", "Japanese"), ("zh", "Chinese"), ("ar", "Arabic"),
        ("bn", "Bengali"), ("ta", "Tamil"), ("te", "Telugu"), ("mr", "Marathi"),
        ("gu", "Gujarati"), ("pa", "Punjabi"), ("ur", "Urdu"),
    };

    /// <summary>
    /// Assigned in CacheResources during construction, before anything renders, hence the null!
    /// initialisers.
    /// </summary>
    private Brush _textPrimary = null!, _textSecondary = null!, _textTertiary = null!;
    private Brush _cardStroke = null!, _controlFillSecondary = null!;
    private Brush _accent = null!, _accentHover = null!, _accentPressed = null!, _butter = null!;
    private FontFamily _mono = null!;

    /// <summary>
    /// Set only when sign-in starts from this window, so an account that becomes signed in advances
    /// the wizard automatically; an account that was already signed in waits for a click.
    /// </summary>
    private bool _awaitingSignInResult;
    /// <summary>
    /// Makes the launch-at-login default apply on the first visit only, so a user who turns it off
    /// and returns keeps their choice.
    /// </summary>
    private bool _startupPrefsInitialized;
    /// <summary>
    /// Keeps the language items from being added again on each visit.
    /// </summary>
    private bool _languageComboPopulated;
    /// <summary>
    /// Set once the pipeline has been seen recording on the TryIt page; a later phase outside the
    /// busy and error kinds then counts as a finished attempt.
    /// </summary>
    private bool _hasEnteredRecording;
    /// <summary>
    /// Unlocks the footer's open-app button on TryIt; once set it is never cleared.
    /// </summary>
    private bool _triedDictation;

    public OnboardingWindow(
        AccountService account,
        AppCoordinator appCoordinator,
        IHotkeyManager hotkeys,
        ISettingsStore settings,
        ILaunchAtLoginService launchAtLogin,
        WhisperModelManager models,
        Action onFinish)
    {
        InitializeComponent();
        Title = "Speech to Note — Onboarding";
        _account = account;
        _appCoordinator = appCoordinator;
        _hotkeys = hotkeys;
        _settings = settings;
        _launchAtLogin = launchAtLogin;
        _models = models;
        _onFinish = onFinish;

        WindowChrome.ApplyStandardChrome(this, TitleBarHost);
        ResizeAndCenter(1080, 780);
        // Brushes must be cached before BuildProgressBars and BuildPitchLists, which read them
        // when creating elements.
        CacheResources();
        BuildProgressBars();
        BuildPitchLists();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version is not null)
        {
            WelcomeFineText.Text = $"Takes about 2 minutes · v{version.Major}.{version.Minor}.{version.Build}";
        }

        _account.PropertyChanged += OnAccountPropertyChanged;
        _appCoordinator.PropertyChanged += OnAppCoordinatorPropertyChanged;
        // Kept in a local so the same delegate instance can be removed on close; it redraws the
        // model card only while that step is showing.
        EventHandler onModelsChanged = (_, _) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_coordinator.Current == OnboardingCoordinator.Step.OfflineModel)
                {
                    RenderOfflineModelStep();
                }
            });
        _models.Changed += onModelsChanged;
        _tryItTimer.Tick += (_, _) => RenderTryItTimer();
        // Detaches from the services, which outlive this window, so they stop calling into it
        // after it closes.
        Closed += (_, _) =>
        {
            _account.PropertyChanged -= OnAccountPropertyChanged;
            _appCoordinator.PropertyChanged -= OnAppCoordinatorPropertyChanged;
            _models.Changed -= onModelsChanged;
            _tryItTimer.Stop();
        };

        // First paint, for the Welcome step.
        Render();
    }

    // MARK: Setup

    private void CacheResources()
    {
        var res = Application.Current.Resources;
        _textPrimary = (Brush)res["TextFillColorPrimaryBrush"];
        _textSecondary = (Brush)res["TextFillColorSecondaryBrush"];
        _textTertiary = (Brush)res["TextFillColorTertiaryBrush"];
        _cardStroke = (Brush)res["CardStrokeColorDefaultBrush"];
        _controlFillSecondary = (Brush)res["ControlFillColorSecondaryBrush"];
        _accent = (Brush)res["WinAccentBrush"];
        _accentHover = (Brush)res["WinAccentHoverBrush"];
        _accentPressed = (Brush)res["WinAccentPressedBrush"];
        _butter = (Brush)res["CYREZAButterBrush"];
        _mono = (FontFamily)res["CYREZAMonoFont"];

        // Primary actions share one palette built from the three accent brushes with white and
        // transparent brushes; Back and Skip instead start transparent and use the secondary
        // control fill for their next two states.
        ButtonPalette.SetPalette(WelcomeGetStartedButton, _accent, _accentHover, _accentPressed,
            new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.Transparent));
        ButtonPalette.SetPalette(SignInPrimaryButton, _accent, _accentHover, _accentPressed,
            new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.Transparent));
        ButtonPalette.SetPalette(TryItActionButton, _accent, _accentHover, _accentPressed,
            new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.Transparent));
        var ghostTransparent = new SolidColorBrush(Colors.Transparent);
        ButtonPalette.SetPalette(BackButton, ghostTransparent, _controlFillSecondary, _controlFillSecondary,
            _textSecondary, _textPrimary, ghostTransparent);
        ButtonPalette.SetPalette(SkipButton, ghostTransparent, _controlFillSecondary, _controlFillSecondary,
            _textSecondary, _textPrimary, ghostTransparent);
        ButtonPalette.SetPalette(PrimaryFooterButton, _accent, _accentHover, _accentPressed,
            new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.White), ghostTransparent);
    }

    private void ResizeAndCenter(int width, int height)
    {
        // AppWindow.Resize() takes physical pixels, so the device-independent size is
        // scaled by the current rasterization scale first.
        var scale = Content?.XamlRoot?.RasterizationScale ?? this.DisplayScale();
        // Example: 1080 × 780 at 150 % scale becomes 1620 × 1170 physical pixels. When the content
        // has no XamlRoot yet, the scale comes from the window's DPI.
        var physWidth = (int)Math.Round(width * scale);
        // Rounding rather than truncating keeps the size from dropping a pixel at fractional
        // scales.
        var physHeight = (int)Math.Round(height * scale);

        var appWindow = this.GetAppWindow();
        appWindow.Resize(new Windows.Graphics.SizeInt32(physWidth, physHeight));
        // Centres in the work area of the display that holds the window, falling back to the
        // primary display.
        var workArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Example: a work area 1920 wide at X 0 with a 1620-pixel window gives x = 150; integer
        // division drops any odd half pixel.
        var x = workArea.X + (workArea.Width - physWidth) / 2;
        var y = workArea.Y + (workArea.Height - physHeight) / 2;
        appWindow.Move(new Windows.Graphics.PointInt32(x, y));
    }

    // MARK: Service observers

    private void OnAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Re-enters on the UI thread and ignores account changes unless SignIn is the visible
        // step.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_coordinator.Current != OnboardingCoordinator.Step.SignIn)
            {
                return;
            }

            RenderSignInStep();
            // Advances only for a sign-in started here; the flag is cleared first so a further
            // property change cannot advance twice.
            if (_account.IsSignedIn && _awaitingSignInResult)
            {
                _awaitingSignInResult = false;
                _coordinator.Advance();
                Render();
            }
        });
    }

    private void OnAppCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Any coordinator property change redraws TryIt, but only while that page is visible.
            if (_coordinator.Current == OnboardingCoordinator.Step.TryIt)
            {
                RenderTryItStep();
            }
        });
    }

    // MARK: Navigation

    private void OnGetStartedClicked(object sender, RoutedEventArgs e)
    {
        _coordinator.Advance();
        Render();
    }

    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        _coordinator.Back();
        Render();
    }

    /// <summary>
    /// On TryIt, Advance would leave the step unchanged, so this button ends the wizard instead.
    /// </summary>
    private void OnPrimaryFooterClicked(object sender, RoutedEventArgs e)
    {
        if (_coordinator.Current == OnboardingCoordinator.Step.TryIt)
        {
            Finish();
            return;
        }

        _coordinator.Advance();
        Render();
    }

    /// <summary>
    /// Skip does nothing step-specific: it advances exactly as Continue does, and on TryIt it
    /// finishes even if no dictation was tried.
    /// </summary>
    private void OnSkipClicked(object sender, RoutedEventArgs e)
    {
        if (_coordinator.Current == OnboardingCoordinator.Step.TryIt)
        {
            Finish();
            return;
        }

        _coordinator.Advance();
        Render();
    }

    /// <summary>
    /// The callback runs after Close, so it sees this window already closed.
    /// </summary>
    private void Finish()
    {
        Close();
        _onFinish();
    }

    // MARK: Rendering

    private void Render()
    {
        var step = _coordinator.Current;
        RootGrid.Background = StepBackground(step);

        // Welcome uses its own full panel; every other step shares the frame and footer and shows
        // exactly one body below.
        var isWelcome = step == OnboardingCoordinator.Step.Welcome;
        WelcomePanel.Visibility = isWelcome ? Visibility.Visible : Visibility.Collapsed;
        StepFramePanel.Visibility = isWelcome ? Visibility.Collapsed : Visibility.Visible;
        FooterPanel.Visibility = isWelcome ? Visibility.Collapsed : Visibility.Visible;

        SignInBody.Visibility = step == OnboardingCoordinator.Step.SignIn ? Visibility.Visible : Visibility.Collapsed;
        HowItWorksBody.Visibility = step == OnboardingCoordinator.Step.HowItWorks ? Visibility.Visible : Visibility.Collapsed;
        StartupPrefsBody.Visibility = step == OnboardingCoordinator.Step.StartupPrefs ? Visibility.Visible : Visibility.Collapsed;
        LanguageBody.Visibility = step == OnboardingCoordinator.Step.Language ? Visibility.Visible : Visibility.Collapsed;
        OfflineModelBody.Visibility = step == OnboardingCoordinator.Step.OfflineModel ? Visibility.Visible : Visibility.Collapsed;
        ShortcutBody.Visibility = step == OnboardingCoordinator.Step.Shortcut ? Visibility.Visible : Visibility.Collapsed;
        TryItBody.Visibility = step == OnboardingCoordinator.Step.TryIt ? Visibility.Visible : Visibility.Collapsed;

        // Shown upper-cased and hidden when empty, which happens on Welcome.
        var eyebrow = _coordinator.Eyebrow;
        EyebrowText.Text = eyebrow.ToUpperInvariant();
        EyebrowText.Visibility = string.IsNullOrEmpty(eyebrow) ? Visibility.Collapsed : Visibility.Visible;

        (string headline, string lede) = step switch
        {
            OnboardingCoordinator.Step.SignIn => ("Sign in to sync across your PCs.",
                "Your transcripts and settings travel with you. Free plan includes 5,000 words a month."),
            OnboardingCoordinator.Step.HowItWorks => ("Here's how it feels.",
                "Three movements. That's it. Speech to Note lives in the system tray until you summon it."),
            OnboardingCoordinator.Step.StartupPrefs => ("Always a keypress away.",
                "Speech to Note runs quietly in the system tray so your shortcut works the moment you sign in. You can change this later in Settings."),
            OnboardingCoordinator.Step.Language => ("Which language do you speak?",
                "Pick the language you'd like to dictate in. 100+ supported — you can change this any time in Settings."),
            OnboardingCoordinator.Step.OfflineModel => ("Stay productive without a connection.",
                "Download once, and dictation keeps working without internet access."),
            OnboardingCoordinator.Step.Shortcut => ("Pick a key to summon Speech to Note.",
                "Press this shortcut anywhere on Windows to start dictating. We'll use the same shortcut to stop."),
            OnboardingCoordinator.Step.TryIt => ("Your turn. Say hello.",
                "Press your shortcut and say anything. Your words will land in the box below — exactly as they will in any app you use Speech to Note in."),
            _ => (string.Empty, string.Empty),
        };
        // Welcome falls to the default and gets empty strings, but its frame is hidden anyway.
        HeadlineText.Text = headline;
        LedeText.Text = lede;

        // Footer is set before the step renderer, because RenderTryItStep sets it again for TryIt
        // with the current dictation result.
        RenderFooter(step);

        switch (step)
        {
            case OnboardingCoordinator.Step.SignIn: RenderSignInStep(); break;
            case OnboardingCoordinator.Step.StartupPrefs: RenderStartupPrefsStep(); break;
            case OnboardingCoordinator.Step.Language: RenderLanguageStep(); break;
            case OnboardingCoordinator.Step.OfflineModel: RenderOfflineModelStep(); break;
            case OnboardingCoordinator.Step.Shortcut: RenderShortcutStep(); break;
            // TryIt also moves keyboard focus into the text box, the target for the test
            // dictation.
            case OnboardingCoordinator.Step.TryIt:
                RenderTryItStep();
                TryItTextBox.Focus(FocusState.Programmatic);
                break;
            default: break;
        }

        // Progress bars are updated last, from the step's position in the enum.
        UpdateProgressBars(step);
    }

    private void RenderFooter(OnboardingCoordinator.Step step)
    {
        // Back is hidden only on Welcome; on SignIn it returns to Welcome.
        BackButton.Visibility = step == OnboardingCoordinator.Step.Welcome ? Visibility.Collapsed : Visibility.Visible;

        switch (step)
        {
            // SignIn has no Continue in the footer; moving on happens through the sign-in button,
            // the auto-advance after sign-in, or Skip.
            case OnboardingCoordinator.Step.SignIn:
                SkipButton.Visibility = Visibility.Visible;
                SkipButton.Content = "Skip for now";
                PrimaryFooterButton.Visibility = Visibility.Collapsed;
                break;
            case OnboardingCoordinator.Step.HowItWorks:
            case OnboardingCoordinator.Step.StartupPrefs:
            case OnboardingCoordinator.Step.Language:
            case OnboardingCoordinator.Step.Shortcut:
                SkipButton.Visibility = Visibility.Collapsed;
                PrimaryFooterButton.Visibility = Visibility.Visible;
                PrimaryFooterButton.Content = "Continue";
                PrimaryFooterButton.IsEnabled = true;
                break;
            // OfflineModel offers both: Continue and Skip both advance, whether or not a download
            // was started.
            case OnboardingCoordinator.Step.OfflineModel:
                SkipButton.Visibility = Visibility.Visible;
                SkipButton.Content = "Skip — use online only";
                PrimaryFooterButton.Visibility = Visibility.Visible;
                PrimaryFooterButton.Content = "Continue";
                PrimaryFooterButton.IsEnabled = true;
                break;
            // The open-app button stays disabled until a dictation has run through; Skip finishes
            // regardless.
            case OnboardingCoordinator.Step.TryIt:
                SkipButton.Visibility = Visibility.Visible;
                SkipButton.Content = "Skip — open the app";
                PrimaryFooterButton.Visibility = Visibility.Visible;
                PrimaryFooterButton.Content = "Open Speech to Note";
                PrimaryFooterButton.IsEnabled = _triedDictation;
                break;
            // Covers Welcome, where the whole footer is collapsed anyway.
            default:
                SkipButton.Visibility = Visibility.Collapsed;
                PrimaryFooterButton.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Several steps share a tint; the brush is looked up in the application resources on each
    /// call.
    /// </summary>
    private static Brush StepBackground(OnboardingCoordinator.Step step)
    {
        var key = step switch
        {
            OnboardingCoordinator.Step.Welcome => "CYREZAPeachTintBrush",
            OnboardingCoordinator.Step.SignIn => "CYREZAPaperTintBrush",
            OnboardingCoordinator.Step.HowItWorks => "CYREZALavenderTintBrush",
            OnboardingCoordinator.Step.StartupPrefs => "CYREZASkyTintBrush",
            OnboardingCoordinator.Step.Language => "CYREZASkyTintBrush",
            OnboardingCoordinator.Step.OfflineModel => "CYREZAButterTintBrush",
            OnboardingCoordinator.Step.Shortcut => "CYREZALavenderTintBrush",
            OnboardingCoordinator.Step.TryIt => "CYREZACreamTintBrush",
            _ => "CYREZACreamTintBrush",
        };
        return (Brush)Application.Current.Resources[key];
    }

    /// <summary>
    /// One bar per enum value, eight in all including Welcome, so the count follows the enum.
    /// </summary>
    private void BuildProgressBars()
    {
        // Clearing first keeps a repeat call from stacking extra bars.
        ProgressPanel.Children.Clear();
        var count = Enum.GetValues<OnboardingCoordinator.Step>().Length;
        for (var i = 0; i < count; i++)
        {
            var bar = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 22,
                Height = 3,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = _controlFillSecondary,
            };
            ProgressPanel.Children.Add(bar);
        }
    }

    /// <summary>
    /// Earlier bars are accent at width 22, the current bar is accent and widened to 38, later bars
    /// stay secondary. Example: on Language (index 4) bars 0–3 are accent at 22, bar 4 is accent at
    /// 38 and bars 5–7 are secondary at 22. The cast relies on the panel holding only the
    /// rectangles built above.
    /// </summary>
    private void UpdateProgressBars(OnboardingCoordinator.Step step)
    {
        var stepIndex = (int)step;
        for (var i = 0; i < ProgressPanel.Children.Count; i++)
        {
            var bar = (Microsoft.UI.Xaml.Shapes.Rectangle)ProgressPanel.Children[i];
            if (i < stepIndex)
            {
                bar.Fill = _accent;
                bar.Width = 22;
            }
            else if (i == stepIndex)
            {
                bar.Fill = _accent;
                bar.Width = 38;
            }
            else
            {
                bar.Fill = _controlFillSecondary;
                bar.Width = 22;
            }
        }
    }

    /// <summary>
    /// Called once at construction; these lists are never cleared, so each call appends another set
    /// of rows.
    /// </summary>
    private void BuildPitchLists()
    {
        SignInPitchList.Children.Add(BuildPitchItem("Sync across devices.", "Sign in on your other PC, pick up where you left off."));
        SignInPitchList.Children.Add(BuildPitchItem("Audio stays local.", "We sync settings and transcript metadata. Audio never leaves your PC."));
        SignInPitchList.Children.Add(BuildPitchItem("Upgrade any time.", "Pro adds unlimited dictation, custom vocabulary, and priority cloud transcription."));

        StartupPitchList.Children.Add(BuildPitchItem("Lightweight in the tray.", "Uses almost no memory when idle. No window stays open."));
        StartupPitchList.Children.Add(BuildPitchItem("Change any time.", "Turn this off under Settings → General whenever you like."));

        OfflineModelPitchList.Children.Add(BuildPitchItem("Online by default.", "Fastest, most accurate. Falls back to offline when you lose connection."));
        OfflineModelPitchList.Children.Add(BuildPitchItem("About 2 minutes.", "On a typical broadband connection. You can keep using the app while it downloads."));
    }

    /// <summary>
    /// Each row is a check badge followed by one wrapping text block in which a bold title and the
    /// description run together, joined by a space.
    /// </summary>
    private FrameworkElement BuildPitchItem(string title, string description)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Top };

        row.Children.Add(new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(4),
            Background = _accent,
            Child = new SymbolIcon { Symbol = Symbol.Accept, Foreground = new SolidColorBrush(Colors.White) },
        });

        var text = new TextBlock { FontSize = 14, Foreground = _textSecondary, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = title, FontWeight = FontWeights.Bold, Foreground = _textPrimary });
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " + description });
        row.Children.Add(text);
        return row;
    }

    // MARK: Step renderers

    private void RenderSignInStep()
    {
        // Text and button state derive from the account's auth state; Offline is treated the same
        // as SignedIn.
        switch (_account.State.Kind)
        {
            case AuthStateKind.SigningIn:
                SignInHeadline.Text = "Opening sign-in…";
                SignInSub.Text = "Complete sign-in in the browser tab that just opened. We'll bring you back here automatically.";
                SignInPrimaryButton.Content = "Signing in…";
                SignInPrimaryButton.IsEnabled = false;
                break;
            case AuthStateKind.SignedIn:
            case AuthStateKind.Offline:
                var profile = _account.CurrentProfile;
                SignInHeadline.Text = profile is null ? "Signed in" : $"Signed in as {profile.Email}";
                SignInSub.Text = "You're all set — moving on…";
                SignInPrimaryButton.Content = "Continue";
                SignInPrimaryButton.IsEnabled = true;
                break;
            // Any other state kind shows the create-account prompt with the button enabled.
            default:
                SignInHeadline.Text = "Create your account";
                SignInSub.Text = "Free forever · 5,000 words a month. We'll open your browser to finish sign-in with Google, Microsoft, or email.";
                SignInPrimaryButton.Content = "Continue in browser";
                SignInPrimaryButton.IsEnabled = true;
                break;
        }
    }

    /// <summary>
    /// Offline counts as signed in here too and simply advances; a click while SigningIn is
    /// ignored, though the button is disabled then as well.
    /// </summary>
    private void OnSignInButtonClicked(object sender, RoutedEventArgs e)
    {
        switch (_account.State.Kind)
        {
            case AuthStateKind.SignedIn:
            case AuthStateKind.Offline:
                _coordinator.Advance();
                Render();
                break;
            case AuthStateKind.SigningIn:
                break;
            default:
                // The flag is set before BeginSignIn so any state change raised during the call
                // already finds it.
                _awaitingSignInResult = true;
                _account.BeginSignIn();
                RenderSignInStep();
                break;
        }
    }

    private void RenderStartupPrefsStep()
    {
        if (!_startupPrefsInitialized)
        {
            _startupPrefsInitialized = true;
            _launchAtLogin.SetEnabled(true); // onboarding default
        }

        // Reads back the service's state rather than the requested value; setting IsOn can raise
        // Toggled, which writes the same value back through OnStartupToggled.
        StartupToggle.IsOn = _launchAtLogin.IsEnabled;
    }

    private void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        _launchAtLogin.SetEnabled(StartupToggle.IsOn);
    }

    private void RenderLanguageStep()
    {
        if (!_languageComboPopulated)
        {
            _languageComboPopulated = true;
            foreach (var language in Languages)
            {
                LanguageCombo.Items.Add(new ComboBoxItem { Content = language.Label, Tag = language.Code });
            }

            // Falls back to English when the stored code is missing or not in the list; a stored
            // "ta" selects index 10, Tamil.
            var current = _settings.Get<string>("preferredLanguage", "en") ?? "en";
            var index = Array.FindIndex(Languages, l => l.Code == current);
            // Setting SelectedIndex raises SelectionChanged, so the shown code is written back to
            // settings on the first visit even if the user changes nothing.
            LanguageCombo.SelectedIndex = index >= 0 ? index : 0;
        }
    }

    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only items built in RenderLanguageStep carry a string Tag; any other selection is
        // ignored.
        if (LanguageCombo.SelectedItem is ComboBoxItem { Tag: string code })
        {
            _settings.Set("preferredLanguage", code);
        }
    }

    /// <summary>
    /// Rebuilds the whole card on each call, including from model change events, so the card
    /// follows the manager's State; the default arm covers a model that has not been downloaded
    /// yet.
    /// </summary>
    private void RenderOfflineModelStep()
    {
        (string name, string? sizeLabel, string buttonLabel, bool buttonEnabled) = _models.State switch
        {
            ModelDownloadState.Ready => ("Offline model ready", null, "Ready", false),
            ModelDownloadState.Downloading => ($"Downloading… {FormatBytes(_models.DownloadedBytes)} so far", null, "Downloading…", false),
            ModelDownloadState.Failed => ("Download failed — check your connection and try again", null, "Retry", true),
            _ => ("Offline model (Whisper base)", "~142 MB", "Download now", true),
        };

        // Only that default state shows the size badge; Ready and Downloading disable the button,
        // and Failed turns it into Retry.
        var cardIcon = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(8),
            Background = _butter,
            Margin = new Thickness(0, 0, 0, 14),
            Child = new FontIcon { Glyph = "\uE896", FontSize = 20, Foreground = _textPrimary },
        };

        var labelStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        labelStack.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Foreground = _textPrimary });
        if (sizeLabel is not null)
        {
            labelStack.Children.Add(new Border
            {
                Background = _controlFillSecondary,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 1),
                Child = new TextBlock { Text = sizeLabel, FontFamily = _mono, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = _textTertiary },
            });
        }

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(cardIcon);
        stack.Children.Add(labelStack);

        // The bar is indeterminate because no total size is used; progress appears only as the
        // byte count in the title.
        if (_models.State == ModelDownloadState.Downloading)
        {
            stack.Children.Add(new ProgressBar { IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Stretch });
        }

        var downloadButton = new Button
        {
            Content = buttonLabel,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(4),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            BorderThickness = new Thickness(1),
            IsEnabled = buttonEnabled,
        };
        var transparent = new SolidColorBrush(Colors.Transparent);
        ButtonPalette.SetPalette(downloadButton, transparent, _controlFillSecondary,
            _controlFillSecondary, _textPrimary, _textPrimary, _cardStroke);
        // The returned Task is discarded; exceptions from the download end inside
        // DownloadModelAsync.
        downloadButton.Click += (_, _) => DownloadModelAsync();
        stack.Children.Add(downloadButton);

        stack.Children.Add(new TextBlock
        {
            Text = "You can download or remove offline models any time in Settings.",
            FontSize = 11,
            Foreground = _textTertiary,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // Replacing Child drops the previous card together with its button and handler.
        OfflineModelCardHost.Child = stack;
    }

    private async Task DownloadModelAsync()
    {
        // Returns early while a download runs or once it is ready, so repeat clicks start nothing.
        if (_models.State is ModelDownloadState.Downloading or ModelDownloadState.Ready)
        {
            return;
        }

        try
        {
            // Any exception stops here; what the card shows comes from the manager's State, which
            // offers Retry when it reads Failed.
            await _models.EnsureReadyAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Below 1 MiB the value is whole KB, otherwise whole MB, rounded by F0. Example: 512,000 bytes
    /// prints as 500 KB and 3,000,000 bytes (about 2.86 MiB) prints as 3 MB.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 * 1024 => $"{bytes / 1024.0:F0} KB",
        _ => $"{bytes / (1024.0 * 1024.0):F0} MB",
    };

    /// <summary>
    /// Splits the hotkey's default display string on '+' into one keycap per key, trimming spaces
    /// and dropping empty parts, so "Ctrl + Shift + Space" gives three caps. The panel is cleared
    /// first because this runs on each visit.
    /// </summary>
    private void RenderShortcutStep()
    {
        ShortcutKeysPanel.Children.Clear();
        var tokens = _hotkeys.DefaultComboDisplay.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            ShortcutKeysPanel.Children.Add(new Border
            {
                MinWidth = 52,
                Height = 48,
                Padding = new Thickness(14, 0, 14, 0),
                Background = _controlFillSecondary,
                BorderBrush = _cardStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = new TextBlock
                {
                    Text = token,
                    FontFamily = _mono,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = _textPrimary,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        }
    }

    private void RenderTryItStep()
    {
        var phase = _appCoordinator.Phase;

        // Remembering that recording started lets a later resting phase count as a completed try.
        if (phase.Kind == AppPhaseKind.Recording)
        {
            _hasEnteredRecording = true;
        }

        TryItRecordingPill.Visibility = phase.Kind == AppPhaseKind.Recording ? Visibility.Visible : Visibility.Collapsed;
        // The timer starts only if not already running, so repeated Recording notifications do not
        // restart it; any other phase stops it.
        if (phase.Kind == AppPhaseKind.Recording)
        {
            if (!_tryItTimer.IsEnabled)
            {
                _tryItTimer.Start();
            }

            RenderTryItTimer();
        }
        else
        {
            _tryItTimer.Stop();
        }

        switch (phase.Kind)
        {
            case AppPhaseKind.Recording:
                TryItActionButton.Content = "Stop dictation";
                TryItActionButton.IsEnabled = true;
                TryItStatusText.Text = "Listening — the flyout near your taskbar is live too. Speak, then click Stop.";
                break;
            case AppPhaseKind.Uploading:
                TryItActionButton.Content = "Try a dictation";
                TryItActionButton.IsEnabled = false;
                TryItStatusText.Text = "Uploading…";
                break;
            case AppPhaseKind.Transcribing:
                TryItActionButton.Content = "Try a dictation";
                TryItActionButton.IsEnabled = false;
                TryItStatusText.Text = "Transcribing…";
                break;
            case AppPhaseKind.Refining:
                TryItActionButton.Content = "Try a dictation";
                TryItActionButton.IsEnabled = false;
                TryItStatusText.Text = "Cleaning up…";
                break;
            case AppPhaseKind.Error:
                TryItActionButton.Content = "Try a dictation";
                TryItActionButton.IsEnabled = true;
                TryItStatusText.Text = phase.Message ?? "Something went wrong.";
                break;
            // Covers every other phase kind; before any recording has been seen the status text is
            // left unchanged, and only afterwards does the success message appear and the open-app
            // button unlock.
            default:
                TryItActionButton.Content = "Try a dictation";
                TryItActionButton.IsEnabled = true;
                if (_hasEnteredRecording)
                {
                    _triedDictation = true;
                    TryItStatusText.Text = "Nice — that's it. You're ready to dictate anywhere on Windows.";
                }
                break;
        }

        // Refreshes the footer so the open-app button's enabled state follows _triedDictation.
        if (_coordinator.Current == OnboardingCoordinator.Step.TryIt)
        {
            RenderFooter(OnboardingCoordinator.Step.TryIt);
        }
    }

    /// <summary>
    /// Elapsed time runs from the coordinator's UTC start stamp, is clamped at zero if that stamp
    /// is ahead of the clock, and reads zero when there is no stamp.
    /// </summary>
    private void RenderTryItTimer()
    {
        var elapsed = _appCoordinator.RecordingStartedAt is { } startedAt
            ? DateTimeOffset.UtcNow - startedAt
            : TimeSpan.Zero;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Hours fold into minutes: 75 seconds shows 1:15, and 61 minutes shows 61:00.
        TryItPillTimer.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// One button toggles the pipeline: while recording it stops and processes; otherwise it
    /// focuses the text box first so the result has a target, then starts recording.
    /// </summary>
    private async void OnTryItActionClicked(object sender, RoutedEventArgs e)
    {
        if (_appCoordinator.Phase.Kind == AppPhaseKind.Recording)
        {
            await _appCoordinator.EndRecordingAndProcessAsync();
        }
        else
        {
            TryItTextBox.Focus(FocusState.Programmatic);
            await _appCoordinator.BeginRecordingAsync();
        }
    }
}
