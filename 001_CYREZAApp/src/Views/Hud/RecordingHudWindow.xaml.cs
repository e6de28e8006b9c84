/*
 * Shows a small borderless, always-on-top HUD near the bottom centre of the display's work area
 * that mirrors the coordinator's current phase. Coordinator property changes and level changes are
 * queued onto the window's dispatcher, where Render decides which elements are visible, starts or
 * stops the pulse and shimmer storyboards and the elapsed timer, and then measures the content to
 * size the window. ResizeAndReposition turns logical sizes into physical pixels, centres the
 * window and clips it with a rounded region. While the phase is idle the window stays hidden, and
 * the Changed handler hides it again if something else shows it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CYREZA.App.Design;
using CYREZA.Core.App;
using WinUIEx;

namespace CYREZA.App.Views.Hud;

public sealed partial class RecordingHudWindow : Window
{
    /// <summary>
    /// Bar heights are mapped linearly from a level into this range, so a level of 0.5 gives 4 +
    /// 0.5 × 18 = 13.
    /// </summary>
    private const double MinBarHeight = 4;
    private const double MaxBarHeight = 22;
    /// <summary>
    /// The height is fixed; only the width changes, clamped between the min and max, and both are
    /// scaled to physical pixels in ResizeAndReposition.
    /// </summary>
    private const int HudHeight = 64;
    private const int MinHudWidth = 160;
    private const int MaxHudWidth = 560;

    /// <summary>Asymmetric bell profile for the idle waveform.</summary>
    private static readonly double[] RestHeights = [0.3, 0.65, 1.0, 0.8, 0.55, 0.9, 0.45, 0.75, 0.35];

    private readonly AppCoordinator _coordinator;
    private readonly AppWindow _appWindow;
    private readonly WindowId _windowId;
    private readonly nint _hwnd;
    private readonly Microsoft.UI.Xaml.Shapes.Rectangle[] _waveBars;
    private readonly Microsoft.UI.Xaml.Media.Animation.Storyboard _pulseStoryboard;
    private readonly Microsoft.UI.Xaml.Media.Animation.Storyboard _shimmerStoryboard;
    /// <summary>
    /// Ticking twice a second keeps the m:ss text within about half a second of the real elapsed
    /// time.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// These flags record whether each storyboard is running, so the setters can skip repeated
    /// calls.
    /// </summary>
    private bool _pulseActive;
    private bool _shimmerActive;

    // DWM: turn off the system corner rounding; the window region rounds the corners instead.
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_DONOTROUND = 1;

    /// <summary>
    /// On success SetWindowRgn hands ownership of the region to the system, so the region is
    /// deleted here only when that call fails.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);
    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hWnd, nint hRgn, bool bRedraw);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    public RecordingHudWindow(AppCoordinator coordinator)
    {
        // The named XAML elements used by the bar array and both storyboards exist only after
        // InitializeComponent, so it must run first.
        this.InitializeComponent();
        _coordinator = coordinator;

        _waveBars =
        [
            WaveBar0, WaveBar1, WaveBar2, WaveBar3, WaveBar4,
            WaveBar5, WaveBar6, WaveBar7, WaveBar8,
        ];

        _pulseStoryboard = BuildPulseStoryboard();
        _shimmerStoryboard = BuildShimmerStoryboard();

        // The tint is fully transparent, so the window draws no backdrop colour of its own behind
        // HudRoot.
        SystemBackdrop = new WinUIEx.TransparentTintBackdrop(
            Windows.UI.Color.FromArgb(0, 0, 0, 0));

        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        _appWindow = this.GetAppWindow();
        _windowId = _appWindow.Id;

        // Disable DWM corner rounding (must be called after window creation)
        var corner = DWMWCP_DONOTROUND;
        DwmSetWindowAttribute(_hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));

        // Border, title bar and window buttons are configured only when the presenter is
        // overlapped; with any other presenter this step is skipped.
        if (_appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }

        // Sets a starting width of 320 until the first Render measures the real content.
        ResizeAndReposition(320);

        // Keep the HUD hidden if something shows it while nothing is in progress.
        _appWindow.Changed += OnAppWindowChanged;

        this.Activate();

        _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        // Updates are queued on the dispatcher because RenderWaveform sets element heights.
        _coordinator.Levels.Changed += (_, _) =>
            this.DispatcherQueue.TryEnqueue(RenderWaveform);
        _elapsedTimer.Tick += (_, _) => RenderTimer();
        // Activate has just shown the window, so this first Render hides it again right away when
        // the phase is idle.
        Render();
    }

    /// <summary>
    /// When the window becomes visible while the coordinator is idle, hide it again
    /// (re-checked on the dispatcher before hiding).
    /// </summary>
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Moves and resizes also raise Changed, so only a visibility change to visible during idle
        // is acted on. The queued callback checks idle again because the phase may have changed
        // before it runs.
        if (args.DidVisibilityChange && sender.IsVisible && _coordinator.Phase.IsIdle)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                if (_coordinator.Phase.IsIdle)
                    sender.Hide();
            });
        }
    }

    private void ResizeAndReposition(int width)
    {
        // XamlRoot can be null before the content has loaded, which is why the window's DPI gives
        // the scale then. At a scale of 1.5, a width of 320 becomes 480 physical pixels and the
        // height of 64 becomes 96.
        var scale = Content?.XamlRoot?.RasterizationScale ?? this.DisplayScale();
        var rawWidth = (int)Math.Round(width * scale);
        var rawHeight = (int)Math.Round(HudHeight * scale);

        _appWindow.Resize(new Windows.Graphics.SizeInt32(rawWidth, rawHeight));

        // When the window is on no display, the primary display's work area is used.
        var display = DisplayArea.GetFromWindowId(_windowId, DisplayAreaFallback.Primary);
        var work = display.WorkArea;
        var bottomMargin = (int)Math.Round(80 * scale);
        // The window is centred horizontally and sits above the bottom of the work area. For
        // example, with a 1920 × 1040 work area at scale 1.5, a width of 480 gives x = 720, and y
        // = 1040 − 96 − 120 = 824.
        var x = work.X + (work.Width - rawWidth) / 2;
        var y = work.Y + work.Height - rawHeight - bottomMargin;
        _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
        ApplyRoundedWindowRegion(rawWidth, rawHeight, scale);
    }

    private void ApplyRoundedWindowRegion(int rawWidth, int rawHeight, double scale)
    {
        // At scale 1.5 this gives 24, which is passed as both the width and the height of the
        // corner ellipse.
        var radius = (int)Math.Round(16 * scale);
        var region = CreateRoundRectRgn(0, 0, rawWidth, rawHeight, radius, radius);
        if (region == nint.Zero)
            return;

        if (SetWindowRgn(_hwnd, region, true) == 0)
            DeleteObject(region);
    }

    /// <summary>
    /// Any property change triggers a full Render on the UI thread.
    /// </summary>
    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        => this.DispatcherQueue.TryEnqueue(Render);

    private void Render()
    {
        var phase = _coordinator.Phase;
        // When idle, the window is hidden and all motion stops before any measuring or resizing.
        if (phase.IsIdle)
        {
            _appWindow.Hide();
            _elapsedTimer.Stop();
            SetPulseActive(false);
            SetShimmerActive(false);
            return;
        }

        // All flags come from one Kind, so at most one of them is true. A Kind outside these cases
        // collapses every optional element and leaves PhaseText empty.
        var recording = phase.Kind == AppPhaseKind.Recording;
        var processing = phase.Kind is AppPhaseKind.Uploading or AppPhaseKind.Transcribing or AppPhaseKind.Refining;
        var success = phase.Kind == AppPhaseKind.Done;
        var cancelled = phase.Kind == AppPhaseKind.Cancelled;
        var error = phase.Kind == AppPhaseKind.Error;

        // The Done phase swaps in the green brush; every other visible phase uses the HUD surface
        // brush.
        HudRoot.Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[success ? "WinGreenBrush" : "HudSurfaceBrush"];

        HudDotContainer.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        WaveformPanel.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        HudTimer.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        HudDivider.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        HudLangChip.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        StopButton.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;

        ShimmerContainer.Visibility = processing ? Visibility.Visible : Visibility.Collapsed;
        HudCheck.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        HudCancelMark.Visibility = cancelled ? Visibility.Visible : Visibility.Collapsed;
        HudErrorMark.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = error ? Visibility.Visible : Visibility.Collapsed;

        // Both setters ignore unchanged values, so calling them on every Render does not restart a
        // running animation.
        SetPulseActive(recording);
        SetShimmerActive(processing);

        // Done and Error show the coordinator's message when it is not null and fall back to fixed
        // text otherwise.
        PhaseText.Text = phase.Kind switch
        {
            AppPhaseKind.Recording => "Listening",
            AppPhaseKind.Uploading => "Uploading…",
            AppPhaseKind.Transcribing => "Transcribing…",
            AppPhaseKind.Refining => "Refining…",
            AppPhaseKind.Done => phase.Message ?? "Done",
            AppPhaseKind.Cancelled => "Cancelled",
            AppPhaseKind.Error => phase.Message ?? "Something went wrong",
            _ => "",
        };

        if (recording)
        {
            HudLang.Text = _coordinator.PreferredLanguageTag;
            RenderWaveform();
            // A running timer is not started again. RenderTimer runs at once so the text is
            // correct before the first tick.
            if (!_elapsedTimer.IsEnabled)
                _elapsedTimer.Start();
            RenderTimer();
        }
        else
        {
            _elapsedTimer.Stop();
        }

        // Resize window to fit content
        HudRoot.InvalidateMeasure();
        // Measuring with unbounded space yields the content's natural width. For example, 231.2
        // becomes 232 + 8 = 240, and anything under 160 is raised to 160.
        HudRoot.Measure(new Windows.Foundation.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        var desired = (int)Math.Ceiling(HudRoot.DesiredSize.Width) + 8;
        desired = Math.Clamp(desired, MinHudWidth, MaxHudWidth);

        ResizeAndReposition(desired);

        // Passing false shows the window without activating it.
        _appWindow.Show(false);
    }

    private void SetPulseActive(bool active)
    {
        // Returning early keeps the storyboard from being begun again while it already runs.
        if (active == _pulseActive) return;
        _pulseActive = active;
        if (active)
            _pulseStoryboard.Begin();
        else
            _pulseStoryboard.Stop();
    }

    private void SetShimmerActive(bool active)
    {
        if (active == _shimmerActive) return;
        _shimmerActive = active;
        if (active)
            _shimmerStoryboard.Begin();
        else
            _shimmerStoryboard.Stop();
    }

    private Storyboard BuildPulseStoryboard()
    {
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        // The ring grows from 1 to 2.6 on both axes while its opacity falls from 0.55 to 0. All
        // three animations share the same duration and easing, so they finish together before the
        // storyboard repeats.
        var expandX = CreatePulseAnimation(1.0, 2.6);
        Storyboard.SetTarget(expandX, PulseRingScale);
        Storyboard.SetTargetProperty(expandX, "ScaleX");
        sb.Children.Add(expandX);

        var expandY = CreatePulseAnimation(1.0, 2.6);
        Storyboard.SetTarget(expandY, PulseRingScale);
        Storyboard.SetTargetProperty(expandY, "ScaleY");
        sb.Children.Add(expandY);

        var fade = CreatePulseAnimation(0.55, 0.0);
        Storyboard.SetTarget(fade, PulseRing);
        Storyboard.SetTargetProperty(fade, "Opacity");
        sb.Children.Add(fade);

        return sb;
    }

    private Storyboard BuildShimmerStoryboard()
    {
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        // One full turn every 0.8 seconds, repeated forever by the storyboard.
        var spin = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(0.8),
        };
        Storyboard.SetTarget(spin, ShimmerRotate);
        Storyboard.SetTargetProperty(spin, "Angle");
        sb.Children.Add(spin);

        return sb;
    }

    /// <summary>
    /// Uses a 1.5-second quadratic ease-out, so each pulse moves fast at first and slows as it
    /// ends.
    /// </summary>
    internal static DoubleAnimation CreatePulseAnimation(double from, double to) => new()
    {
        From = from,
        To = to,
        Duration = TimeSpan.FromSeconds(1.5),
        EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuadraticEase
        {
            EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut,
        },
    };

    private void RenderWaveform()
    {
        var samples = _coordinator.Levels.Samples;
        // If no sample is above 0.02, the bars show the fixed rest profile instead of a flat line.
        // The tallest rest bar, 1.0, is then drawn 22 high.
        var anySoundDetected = false;
        for (var i = 0; i < samples.Count; i++)
            if (samples[i] > 0.02f) { anySoundDetected = true; break; }

        for (var i = 0; i < _waveBars.Length; i++)
        {
            // Bar i takes sample i directly, so the sample order gives the order of the bars from
            // left to right.
            var height = anySoundDetected ? samples[i] : RestHeights[i];
            _waveBars[i].Height = MinBarHeight + height * (MaxBarHeight - MinBarHeight);
        }
    }

    private void RenderTimer()
    {
        var startedAt = _coordinator.RecordingStartedAt;
        // Without a start time the text shows 0:00. A start time later than now is clamped to zero
        // instead of producing a negative display.
        var elapsed = startedAt is null ? TimeSpan.Zero : DateTimeOffset.UtcNow - startedAt.Value;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Minutes are not wrapped into hours: 75 seconds reads 1:15, and 65 minutes 5 seconds
        // reads 65:05.
        HudTimer.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// Each button only forwards to the coordinator; the HUD changes only when coordinator
    /// properties change and Render runs.
    /// </summary>
    private void OnStopClicked(object sender, RoutedEventArgs e)
        => _coordinator.EndRecordingAndProcessAsync();

    private void OnCancelClicked(object sender, RoutedEventArgs e)
        => _coordinator.CancelInFlight();

    private void OnRetryClicked(object sender, RoutedEventArgs e)
        => _coordinator.RetryLastOperation();
}
