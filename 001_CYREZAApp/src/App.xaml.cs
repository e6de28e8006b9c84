using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using CYREZA.App.Onboarding;
using CYREZA.App.Tray;
using CYREZA.App.Views.Hud;
using CYREZA.App.Views.Shell;
using CYREZA.App.Views.SignIn;
using CYREZA.App.Views.Upgrade;
using CYREZA.Core.Account;
using CYREZA.Core.App;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Notifications;
using CYREZA.Core.Output;
using CYREZA.Core.Recording;
using CYREZA.Core.Settings;
using CYREZA.Core.Transcription;
using CYREZA.Core.Update;
using CYREZA.Platform.Windows;
using CYREZA.Platform.Windows.Hotkeys;

namespace CYREZA.App;

public partial class App : Application
{
    // Timeout shared by the app's HttpClient.
    private static readonly System.TimeSpan SharedHttpTimeout = System.TimeSpan.FromMinutes(30);

    private IServiceProvider? _services;
    private AppCoordinator? _coordinator;
    private AccountService? _account;
    private ISettingsStore? _settings;
    private UpdateService? _updates;
    private Microsoft.UI.Dispatching.DispatcherQueue? _dispatcherQueue;

    // Tray icon.
    private TrayIconController? _tray;

    // Recording HUD overlay.
    private RecordingHudWindow? _hud;

    // Main window shell reused across the tray "open settings" / "open
    // transcripts" flows so each open brings the existing window
    // forward rather than reopening.
    private MainWindow? _mainShell;

    // First-launch / sign-in dialogs. Tracked so a state-change event
    // doesn't open a second one on top of the first.
    private SignInWindow? _signInWindow;
    // A sign-in failure that came while no sign-in window was open, shown when one opens.
    private string? _pendingSignInError;
    private UpgradeWindow? _upgradeWindow;
    private OnboardingWindow? _onboardingWindow;

    private static App? _instance;

    public App()
    {
        InitializeComponent();
        _instance = this;
    }

    public static void OnReactivated()
    {
        var app = _instance;
        // Queued onto the dispatcher captured in OnLaunched. Before OnLaunched runs, both
        // _instance fields are null and the request is dropped.
        app?._dispatcherQueue?.TryEnqueue(app.ShowSurfaceForCurrentState);
    }

    public static void SetTrayIconVisible(bool visible)
    {
        _instance?._tray?.SetVisible(visible);
    }

    /// <summary>
    /// Re-shows whichever surface matches current state — used when a second
    /// launch (deep link or relaunch) re-activates a running instance. Pending
    /// onboarding is honoured first: it cannot be skipped until completed.
    /// </summary>
    private void ShowSurfaceForCurrentState()
    {
        if (_account is null) return;
        // An open onboarding window counts as pending even once the flag is set, so a reactivation
        // never skips past it to transcripts or sign-in.
        if (_onboardingWindow is not null || !_settings!.Get("hasCompletedOnboarding", false))
        {
            ShowOnboardingWindow();
            return;
        }
        if (_account.State.IsSignedInOrOffline
            && _account.CurrentPlan != UserPlan.Free)
        {
            OpenTranscripts();
        }
        else
        {
            HandleAuthStateChanged();
        }
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Captured first because every event handler wired below marshals its work through this
        // queue.
        _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _services = ConfigureServices();
        _settings = _services.GetRequiredService<ISettingsStore>();

        _tray = new TrayIconController(
            onOpenSettings: OpenSettings,
            onOpenTranscripts: OpenTranscripts,
            onOpenOnboarding: ShowOnboardingWindow,
            onQuit: Quit,
            onUpdateAvailableClicked: OnUpdateTrayItemClicked);
        _tray.Install();
        _tray.SetVisible(!_settings.Get("hideTrayIcon", false));

        _updates = _services.GetRequiredService<UpdateService>();
        // Subscribed before Start so no state change raised during start-up is missed.
        _updates.Changed += (_, _) => _dispatcherQueue.TryEnqueue(HandleUpdateStateChanged);
        _updates.Start();

        _coordinator = _services.GetRequiredService<AppCoordinator>();
        _coordinator.OnShowUpgrade = ShowUpgradeWindow;
        // An auto-stop request toggles recording on the UI thread, the same
        // way a manual stop does.
        _coordinator.AutoStopRequested += (_, _) =>
            _dispatcherQueue.TryEnqueue(() => _ = _coordinator!.ToggleRecordingAsync());
        // HUD wiring. The HUD drives the same AppCoordinator as the global
        // hotkey.
        _hud = new RecordingHudWindow(_coordinator);

        _account = _services.GetRequiredService<AccountService>();
        // Any property change reruns the whole state machine. Repeated calls are harmless because
        // each Show method reuses its existing window.
        _account.PropertyChanged += (_, _) =>
            _dispatcherQueue.TryEnqueue(HandleAuthStateChanged);

        // Tokens that arrive after launch come through this handler. A token Windows handed over
        // before launch is taken just below.
        DeepLinkRouter.TokenReceived += (token) =>
            _dispatcherQueue.TryEnqueue(() => _ = ApplyTokenSafeAsync(token));

        // Cold-launch deep link: if Windows already handed the app a token, sign
        // in now. Otherwise fall back to the stored credential (returning user
        // without a deep link) or, for a first launch, await the deep link.
        var pendingToken = DeepLinkRouter.TakePendingToken();
        if (pendingToken is not null)
        {
            // ApplyTokenSafeAsync catches every exception, so a bad token cannot escape this async
            // void method and end the process.
            await ApplyTokenSafeAsync(pendingToken);
        }
        else
        {
            await _account.ValidateOnLaunchAsync();
        }

        // Onboarding comes before anything else, returning user or not. Auth
        // surfaces are deferred until onboarding completes.
        if (!_settings.Get("hasCompletedOnboarding", false))
        {
            ShowOnboardingWindow();
            // Returning skips HandleAuthStateChanged and audio retention. OnOnboardingFinished
            // runs the state machine later, and retention is applied only on this launch path.
            return;
        }

        HandleAuthStateChanged();
        if (_account.State.IsSignedInOrOffline) ApplyAudioRetentionSetting();
    }

    private void ApplyAudioRetentionSetting()
    {
        var days = _settings!.Get<int?>("audioRetentionDays", null);
        // Null, zero or negative means keep audio forever. For example, 30 prunes audio older than
        // 30 days.
        if (days is > 0) _coordinator!.Store.ApplyAudioRetention(System.TimeSpan.FromDays(days.Value));
    }

    // ---------- DI wiring ----------

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // Settings store.
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();

        // Recording surface: audio capture, preparation, microphone catalog,
        // waveform extraction, hotkeys and text output.
        services.AddSingleton<IAudioCaptureService, WasapiAudioCaptureService>();
        services.AddSingleton<IAudioPreparer, MediaFoundationAudioPreparer>();
        services.AddSingleton<IMicrophoneCatalog, WasapiMicrophoneCatalog>();
        services.AddSingleton<IWaveformExtractor, NAudioWaveformExtractor>();
        services.AddSingleton<IHotkeyManager, Win32HotkeyManager>();
        services.AddSingleton<IOutputService, Win32OutputService>();

        // Auth surface: DPAPI-encrypted credential store, browser launcher,
        // and the shared HttpClient.
        services.AddSingleton<ICredentialStore, DpapiCredentialStore>();
        services.AddSingleton<IOAuthLauncher, Win32OAuthLauncher>();
        // One HttpClient for the whole app, with a 30-minute timeout so long requests are not cut
        // off at the 100-second default.
        services.AddSingleton<System.Net.Http.HttpClient>(_ =>
            new System.Net.Http.HttpClient { Timeout = SharedHttpTimeout });

        services.AddSingleton<CloudTranscriptionEngine>();

        // Local Whisper engine + model manager.
        services.AddSingleton<WhisperModelManager>();
        services.AddSingleton<LocalTranscriptionEngine>();

        // Register both engines on their keys, then the router as the
        // unkeyed ITranscriptionEngine the coordinator consumes.
        services.AddKeyedSingleton<ITranscriptionEngine>(
            "cloud",
            (sp, _) => sp.GetRequiredService<CloudTranscriptionEngine>());
        services.AddKeyedSingleton<ITranscriptionEngine>(
            "local",
            (sp, _) => sp.GetRequiredService<LocalTranscriptionEngine>());
        // The router looks up the engines by the literal keys "cloud" and "local"; renaming either
        // key above without changing it here fails at resolve time.
        services.AddSingleton<ITranscriptionEngine>(sp => new TranscriptionEngineRouter(
            sp.GetRequiredKeyedService<ITranscriptionEngine>("cloud"),
            sp.GetRequiredKeyedService<ITranscriptionEngine>("local"),
            sp.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<RefinementService>();

        // Account layer.
        services.AddSingleton<AccountService>();
        // Forwards to the AccountService singleton so both names share one instance and one token
        // state; registering AccountService as the implementation type here would build a second,
        // separate instance.
        services.AddSingleton<IAuthTokenProvider>(sp => sp.GetRequiredService<AccountService>());

        // On-disk recordings store.
        services.AddSingleton<RecordingsStore>();

        // Delivery destination captured from the foreground window.
        services.AddSingleton<IDeliveryDestinationProvider, ForegroundDeliveryDestinationProvider>();

        // Launch-at-login toggle.
        services.AddSingleton<ILaunchAtLoginService, Win32LaunchAtLoginService>();

        // Toast notifications and sound cues.
        services.AddSingleton<INotificationService, Win32NotificationService>();
        services.AddSingleton<ISoundCueService, Win32SoundCueService>();

        services.AddSingleton<AppCoordinator>();

        // Auto-update service.
        services.AddSingleton<UpdateService>();

        return services.BuildServiceProvider();
    }

    // ---------- Auth state machine ----------

    /// <summary>
    /// Shows the surface that matches the current account state and plan:
    /// transcripts for a usable account, the upgrade window for a free plan,
    /// and the sign-in window when signed out.
    /// </summary>
    private void HandleAuthStateChanged()
    {
        // Switch the local transcript store to the signed-in user's own
        // partition; signed-out becomes the unclaimed-local partition.
        _coordinator?.Store.SwitchUser(_account!.State.IsSignedInOrOffline ? _account.CurrentProfile?.Id : null);

        // Auth surfaces wait until onboarding closes; hotkeys and windows stay as they are.
        if (_onboardingWindow is not null) return; // Onboarding surfaces first.

        switch (_account!.State.Kind)
        {
            case AuthStateKind.SignedIn:
            case AuthStateKind.Offline:
                DismissSignInWindow();
                // A free plan never reaches transcript mode or hotkeys.
                if (_account.CurrentPlan == UserPlan.Free)
                {
                    _coordinator!.DetachHotkeys();
                    ShowUpgradeWindow();
                }
                else
                {
                    DismissUpgradeWindow();
                    _coordinator!.AttachHotkeys();
                    OpenTranscripts();
                }
                break;
            case AuthStateKind.SignedOut:
                _coordinator!.DetachHotkeys();
                DismissUpgradeWindow();
                ShowSignInWindow();
                break;
            default:
                // Other auth kinds leave windows and hotkeys unchanged.
                break;
        }
    }

    private async Task ApplyTokenSafeAsync(string token)
    {
        // The message reaches the sign-in window that is open, or else (a cold launch) the next one
        // to open. No exception leaves this method, so callers can fire and forget it.
        try { await _account!.ApplyTokenAsync(token); _pendingSignInError = null; }
        catch (System.Exception ex)
        {
            if (_signInWindow is null) _pendingSignInError = ex.Message;
            else _signInWindow.ShowError(ex.Message);
        }
    }

    private void ShowOnboardingWindow()
    {
        _mainShell?.Close();
        _signInWindow?.Close();
        _upgradeWindow?.Close();
        if (_onboardingWindow is null)
        {
            _onboardingWindow = new OnboardingWindow(
                account: _account!,
                appCoordinator: _coordinator!,
                hotkeys: _services!.GetRequiredService<IHotkeyManager>(),
                settings: _settings!,
                launchAtLogin: _services!.GetRequiredService<ILaunchAtLoginService>(),
                models: _services!.GetRequiredService<WhisperModelManager>(),
                onFinish: OnOnboardingFinished);
            // Clearing the field on close makes the next Show build a fresh window instead of
            // activating a closed one.
            _onboardingWindow.Closed += (_, _) => _onboardingWindow = null;
        }
        _onboardingWindow.Activate();
    }

    private void OnOnboardingFinished()
    {
        // The flag is saved before the state machine runs, but HandleAuthStateChanged still
        // returns early while _onboardingWindow is set, so the auth surface appears only if the
        // onboarding window has already closed and cleared the field.
        _settings!.Set("hasCompletedOnboarding", true);
        HandleAuthStateChanged();
    }

    private void ShowSignInWindow()
    {
        _mainShell?.Close();
        if (_signInWindow is null)
        {
            _signInWindow = new SignInWindow(_account!, DismissSignInWindow);
            _signInWindow.Closed += (_, _) => _signInWindow = null;
        }
        if (_pendingSignInError is not null)
        {
            _signInWindow.ShowError(_pendingSignInError);
            _pendingSignInError = null;
        }
        _signInWindow.Activate();
    }

    private void DismissSignInWindow()
    {
        _signInWindow?.Close();
        // Cleared here as well as in Closed, so a Show straight after a dismiss never reuses a
        // closing window.
        _signInWindow = null;
    }

    private void ShowUpgradeWindow()
    {
        _mainShell?.Close();
        if (_upgradeWindow is null)
        {
            _upgradeWindow = new UpgradeWindow(
                _account!,
                _services!.GetRequiredService<IOAuthLauncher>(),
                retry: () => _account!.ValidateOnLaunchAsync());
            _upgradeWindow.Closed += (_, _) => _upgradeWindow = null;
        }
        _upgradeWindow.Activate();
    }

    private void DismissUpgradeWindow()
    {
        _upgradeWindow?.Close();
        _upgradeWindow = null;
    }

    /// <summary>
    /// Opens (or reuses) the main window shell and navigates to a pane.
    /// Tray "open settings" and "open transcripts" both call this — same
    /// process-lifetime shell, brought forward rather than reopened.
    /// </summary>
    private void OpenMainShell(ShellPane pane)
    {
        if (_mainShell is null)
        {
            _mainShell = new MainWindow(
                _coordinator!,
                _services!.GetRequiredService<IHotkeyManager>(),
                _account!,
                _settings!,
                _services!.GetRequiredService<ILaunchAtLoginService>(),
                _services!.GetRequiredService<WhisperModelManager>(),
                _services!.GetRequiredService<IMicrophoneCatalog>(),
                _services!.GetRequiredService<IWaveformExtractor>(),
                _updates!);
            _mainShell.Closed += (_, _) => _mainShell = null;
        }
        _mainShell.NavigateTo(pane);
        _mainShell.Activate();
    }

    private void OpenSettings() => OpenMainShell(ShellPane.Settings);
    private void OpenTranscripts() => OpenMainShell(ShellPane.Transcripts);
    private void OpenStats() => OpenMainShell(ShellPane.Stats);

    private void Quit()
    {
        _coordinator?.DetachHotkeys();
        _tray?.Dispose();
        _tray = null;
        // Environment.Exit skips normal shutdown, so hotkeys are detached and the tray icon
        // disposed first to remove them from the system.
        System.Environment.Exit(0);
    }

    // ---------- Update wiring ----------

    private void HandleUpdateStateChanged()
    {
        // The tray item stays visible through the download, verify and downloaded states, not only
        // while an update is merely available.
        var available = _updates!.State is UpdateState.Available or UpdateState.Downloading
            or UpdateState.Verifying or UpdateState.ReadyToInstall;
        _tray?.SetUpdateAvailable(available, _updates.Available?.Version);
        if (_updates.State == UpdateState.Available) ShowUpdateDialogIfPossible();
    }

    private void OnUpdateTrayItemClicked()
    {
        // Open the main window, then try to surface the update dialog
        // (no-op unless an update is available).
        OpenTranscripts();
        // Deferred to a later dispatcher pass so a newly created shell can get a XamlRoot before
        // the dialog looks for one.
        _dispatcherQueue!.TryEnqueue(ShowUpdateDialogIfPossible);
    }

    private void ShowUpdateDialogIfPossible()
    {
        if (_updates!.State != UpdateState.Available || _updates.Available is not { } manifest)
            return;
        // Host the prompt on the main window shell, which supplies the
        // XAML root.
        if (_mainShell?.Content?.XamlRoot is not { } xamlRoot) return;
        _ = PresentUpdateDialogAsync(manifest, xamlRoot);
    }

    private async Task PresentUpdateDialogAsync(UpdateManifest manifest, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = $"Speech to Note {manifest.Version} is available",
            Content = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
                ? "A new version is available."
                : manifest.ReleaseNotes,
            PrimaryButtonText = "Update Now",
            CloseButtonText = "Later",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        var result = await dialog.ShowAsync();
        if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        await DownloadWithProgressAndInstallAsync(manifest, xamlRoot);
    }

    private async Task DownloadWithProgressAndInstallAsync(UpdateManifest manifest, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        var progressBar = new Microsoft.UI.Xaml.Controls.ProgressBar
        {
            Minimum = 0, Maximum = 100, Value = 0, Width = 320,
        };
        var statusText = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0),
            Text = "Starting download…",
        };
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
        panel.Children.Add(progressBar);
        panel.Children.Add(statusText);

        var sheet = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Downloading update…",
            Content = panel,
            XamlRoot = xamlRoot,
        };

        void OnChanged(object? sender, EventArgs e)
        {
            _dispatcherQueue!.TryEnqueue(() =>
            {
                // A size of zero skips the percentage so nothing is divided by zero. For example,
                // 5,242,880 of 20,971,520 bytes gives 25. Min caps the value at 100 if more bytes
                // arrive than declared.
                if (manifest.Download.Bytes > 0)
                {
                    var pct = 100.0 * _updates!.DownloadedBytes / manifest.Download.Bytes;
                    progressBar.Value = System.Math.Min(100, pct);
                }

                statusText.Text = _updates!.State switch
                {
                    UpdateState.Downloading => $"{FormatBytes(_updates.DownloadedBytes)} of {FormatBytes(manifest.Download.Bytes)}",
                    UpdateState.Verifying => "Verifying download…",
                    UpdateState.ReadyToInstall => "Ready to install…",
                    UpdateState.Failed => _updates.LastError ?? "Download failed.",
                    _ => statusText.Text,
                };
            });
        }

        // Subscribed before the download starts and removed in finally, even if the download
        // throws.
        _updates!.Changed += OnChanged;
        // Not awaited; ShowAsync completes only when the dialog closes, which would stall the
        // download.
        _ = sheet.ShowAsync();
        try
        {
            await _updates.DownloadAndVerifyAsync();
        }
        finally
        {
            _updates.Changed -= OnChanged;
        }

        if (_updates.State == UpdateState.ReadyToInstall)
        {
            progressBar.IsIndeterminate = true;
            sheet.Title = "Installing update…";
            statusText.Text = "The app will restart automatically when this finishes.";
            // Tell the user what's about to happen before the installer takes
            // over.
            _services!.GetRequiredService<INotificationService>().Info(
                "Installing update — Speech to Note will reopen automatically.");
            InstallUpdateAndExit();
        }
        else
        {
            // Only one ContentDialog may be open per XamlRoot, so the progress sheet is hidden
            // before the error dialog opens.
            sheet.Hide();
            var err = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Update failed",
                Content = _updates.LastError ?? "Please try again later.",
                CloseButtonText = "OK",
                XamlRoot = xamlRoot,
            };
            await err.ShowAsync();
        }
    }

    private static string FormatBytes(long bytes)
    {
        // For example, 1023 gives "1023 B", 1536 gives "2 KB" and 5,242,880 gives "5.0 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F0} KB";
        return $"{bytes / (1024.0 * 1024):F1} MB";
    }

    /// <summary>
    /// Hands off the already-verified installer to the update service to
    /// launch.
    /// </summary>
    private void InstallUpdateAndExit()
    {
        _updates!.LaunchInstaller();
    }
}
