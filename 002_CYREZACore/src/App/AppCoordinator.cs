using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CYREZA.Core.Account;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Notifications;
using CYREZA.Core.Output;
using CYREZA.Core.Recording;
using CYREZA.Core.Settings;
using CYREZA.Core.Transcription;

namespace CYREZA.Core.App
{
    // The dictation/voice-note loop: maps hotkey events to AudioCaptureService calls,
    // asks TranscriptionEngine->STT for text, then hands that text to OutputService.
    //
    // AppCoordinator stays platform-independent: it never touches Win32/WPF types.
    // The UI calls BeginRecordingAsync / EndRecordingAndProcessAsync / CancelInFlight
    // directly; the global hotkeys call the same methods through the IHotkeyManager events.
    public sealed partial class AppCoordinator : ObservableObject
    {
        private readonly IAudioCaptureService _recording;
        private readonly IAudioPreparer _audioPreparer;
        private readonly ITranscriptionEngine _engine;
        private readonly IOutputService _output;
        private readonly IHotkeyManager _hotkeys;
        private readonly ISettingsStore _settings;
        private readonly AccountService _account;
        private readonly RefinementService _refinement;
        private readonly RecordingsStore _store;
        private readonly IDeliveryDestinationProvider _deliveryDestinations;
        private readonly INotificationService _notifications;
        private readonly ISoundCueService _soundCues;

        private CancellationTokenSource? _currentCts;

        // Auto-dismisses a terminal Done/Error/Cancelled phase back to Idle. Each new
        // terminal phase lands through the partial OnPhaseChanged hook below, which
        // cancels the previous countdown before scheduling the next.
        private CancellationTokenSource? _dismissCts;

        // The action a transient Error "Retry" button replays — a fresh mic start or a
        // re-run of a stored recording's transcribe pass. Cleared on any new
        // recording/processing start; set only by a failure that left something
        // retryable behind.
        private Func<Task>? _retryAction;

        // Fired when a recording is refused because the user is on the free plan, so the
        // host can show the upgrade path.
        public Action? OnShowUpgrade { get; set; }

        // Fires once when the auto-stop monitor decides the user has stopped talking; the
        // host decides how to end the recording.
        public event EventHandler? AutoStopRequested;

        public AppCoordinator(
            IAudioCaptureService recording,
            IAudioPreparer audioPreparer,
            ITranscriptionEngine engine,
            IOutputService output,
            IHotkeyManager hotkeys,
            ISettingsStore settings,
            AccountService account,
            RefinementService refinement,
            RecordingsStore store,
            IDeliveryDestinationProvider deliveryDestinations,
            INotificationService notifications,
            ISoundCueService soundCues)
        {
            _recording = recording;
            _audioPreparer = audioPreparer;
            _engine = engine;
            _output = output;
            _hotkeys = hotkeys;
            _settings = settings;
            _account = account;
            _refinement = refinement;
            _store = store;
            _deliveryDestinations = deliveryDestinations;
            _notifications = notifications;
            _soundCues = soundCues;

            // Handlers discard the returned tasks, so an exception escaping these calls is not
            // observed by the hotkey manager.
            _hotkeys.ToggleRequested += (_, _) => _ = ToggleRecordingAsync();
            _hotkeys.StartRequested += (_, _) => _ = BeginRecordingAsync();
            _hotkeys.StopRequested += (_, _) => _ = EndRecordingAndProcessAsync();
            _hotkeys.CancelRequested += (_, _) => CancelInFlight();

            // Every captured buffer's peak level lands here on the capture thread — push it
            // into the level buffer the waveform strip reads from.
            _recording.LevelChanged += (_, level) =>
            {
                // This runs on the capture thread, so Levels and the auto-stop monitor must
                // tolerate being called off the UI thread.
                Levels.Push(level);
                // The setting is read for every buffer, so toggling it takes effect during a
                // recording already in progress.
                if (_settings.Get("autoStopOnSilence", false))
                {
                    _autoStop.OnLevel(level, DateTimeOffset.UtcNow);
                }
            };

            // Only re-raises the event; ending the recording is left to whoever subscribes to
            // AutoStopRequested.
            _autoStop.SilenceDetected += (_, _) => AutoStopRequested?.Invoke(this, EventArgs.Empty);
        }

        // Registers the hotkeys, then rebinds start/stop to whatever was saved last launch.
        public void AttachHotkeys()
        {
            // Registration comes first so the saved combos below rebind hotkeys that already
            // exist.
            _hotkeys.Register();

            var savedStart = _settings.Get<HotkeyCombo?>("startHotkey", null);
            if (savedStart is not null)
            {
                _hotkeys.SetStartHotkey(savedStart.Modifiers, savedStart.VirtualKey);
            }

            var savedStop = _settings.Get<HotkeyCombo?>("stopHotkey", null);
            if (savedStop is not null)
            {
                _hotkeys.SetStopHotkey(savedStop.Modifiers, savedStop.VirtualKey);
            }
        }

        // Drops every registration so the OS reclaims the user's bindings.
        public void DetachHotkeys()
        {
            _hotkeys.Unregister();
        }

        // The two-letter language tag the overlay's indicator chip shows — derived from the configured language setting, e.g. "en" -> "EN".
        public string PreferredLanguageTag
        {
            get
            {
                var lang = _settings.Get("preferredLanguage", "en") ?? "en";
                // Worked example: "pt-BR" becomes "pt" and then "PT"; an empty setting yields an
                // empty tag, which falls back to "EN".
                var tag = lang.Split('-')[0];
                var pair = tag.Length >= 2 ? tag[..2] : tag;
                return pair.Length == 0 ? "EN" : pair.ToUpperInvariant();
            }
        }

        // Live mic level for the waveform strip.
        public AudioLevels Levels { get; } = new();

        [ObservableProperty] private AppPhase _phase = AppPhase.Idle;

        // Fires whenever Phase changes: a terminal phase (Done/Error/Cancelled) schedules
        // the countdown below, any other phase cancels a pending countdown.
        partial void OnPhaseChanged(AppPhase value)
        {
            switch (value.Kind)
            {
                case AppPhaseKind.Error:
                    ScheduleAutoDismiss(TimeSpan.FromSeconds(6), AppPhaseKind.Error);
                    break;
                case AppPhaseKind.Cancelled:
                    ScheduleAutoDismiss(TimeSpan.FromMilliseconds(1200), AppPhaseKind.Cancelled);
                    break;
                case AppPhaseKind.Done:
                    ScheduleAutoDismiss(TimeSpan.FromMilliseconds(1400), AppPhaseKind.Done);
                    break;
                default:
                    // Any non-terminal phase, including Recording, stops a pending dismissal so an
                    // old countdown cannot reset an active session to Idle.
                    _dismissCts?.Cancel();
                    break;
            }
        }

        // When the current recording started; null before the first recording.
        public DateTimeOffset? RecordingStartedAt { get; private set; }

        // Watches the mic level while recording and signals when the user has gone silent.
        private readonly AutoStopMonitor _autoStop = new();

        public RecordingsStore Store => _store;
        public int HotkeyPressCount => _settings.Get("hotkeyPressCount", 0);

        // Schedules the Done/Error/Cancelled countdown. A fresh terminal phase cancels the
        // previous countdown first, and the timer only dismisses when the phase it was
        // scheduled for is still the current one when it fires.
        private void ScheduleAutoDismiss(TimeSpan delay, AppPhaseKind expectedKind)
        {
            // The previous source is cancelled before it is disposed so its pending Delay ends
            // through cancellation rather than running on.
            _dismissCts?.Cancel();
            _dismissCts?.Dispose();

            var cts = new CancellationTokenSource();
            _dismissCts = cts;
            _ = DismissAfterAsync(delay, expectedKind, cts.Token);
        }

        private async Task DismissAfterAsync(TimeSpan delay, AppPhaseKind expectedKind, CancellationToken ct)
        {
            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // If the phase moved on, for example to a new Error with the same kind, the older
            // timer would already have been cancelled; this check guards against a different phase
            // kind being current when the delay ends.
            if (Phase.Kind == expectedKind)
            {
                Phase = AppPhase.Idle;
            }
        }

        // Lets the overlay's transient error banner replay whatever just failed. Clears
        // before running so a fresh failure during the retry can re-arm the action cleanly.
        public void RetryLastOperation()
        {
            var action = _retryAction;
            _retryAction = null;
            // The phase goes to Idle before replaying so that CanStartRecording passes for a
            // retried mic start.
            Phase = AppPhase.Idle;
            action?.Invoke();
        }

        public async Task ToggleRecordingAsync()
        {
            if (Phase.Kind == AppPhaseKind.Recording)
            {
                await EndRecordingAndProcessAsync();
            }
            else if (Phase.CanStartRecording)
            {
                await BeginRecordingAsync();
            }
            else
            {
                // Any other busy phase, such as Uploading or Refining, is cancelled rather than
                // ignored, so the toggle hotkey doubles as an abort.
                CancelInFlight();
            }
        }

        public async Task BeginRecordingAsync()
        {
            if (!Phase.CanStartRecording)
            {
                return;
            }

            // Neither the sign-in failure nor the plan refusal sets a retry, because replaying
            // would fail the same way until the account changes.
            if (!_account.IsSignedIn)
            {
                _retryAction = null;
                _notifications.Info("Sign in to Speech to Note before recording.");
                Phase = AppPhase.Error("Sign in to Speech to Note before recording.");
                return;
            }

            if (_account.CurrentPlan == UserPlan.Free)
            {
                OnShowUpgrade?.Invoke();
                _retryAction = null;
                Phase = AppPhase.Error("Pro plan required.");
                return;
            }

            _retryAction = null;
            Levels.Reset();
            try
            {
                // RecordingStartedAt, auto-stop arming and the press count are updated only after
                // the mic actually starts, so a failed start leaves them untouched.
                await _recording.StartAsync();
                RecordingStartedAt = DateTimeOffset.UtcNow;
                _autoStop.Arm(RecordingStartedAt.Value);
                _settings.Set("hotkeyPressCount", _settings.Get("hotkeyPressCount", 0) + 1);
                Phase = AppPhase.Recording;
                // The cancel hotkey is armed only once Recording is set, so Escape has a live
                // session to cancel.
                _hotkeys.ArmCancelHotkey();

                if (_settings.Get("soundOnStartStop", false))
                {
                    _soundCues.PlayStart();
                }
            }
            catch (Exception ex)
            {
                // Mic start failures (permission/no device) are retryable once the user
                // fixes the device — record a retry before surfacing the error.
                _retryAction = BeginRecordingAsync;
                _notifications.Error(ex.Message);
                Phase = AppPhase.Error(ex.Message);
            }
        }

        public async Task EndRecordingAndProcessAsync()
        {
            if (Phase.Kind != AppPhaseKind.Recording)
            {
                return;
            }

            // Auto-stop is disarmed before stopping so a late silence signal cannot request a
            // second stop of the same recording.
            _autoStop.Disarm();

            string wavPath;
            try
            {
                wavPath = await _recording.StopAsync();
                if (_settings.Get("soundOnStartStop", false))
                {
                    _soundCues.PlayStop();
                }
            }
            catch (Exception ex)
            {
                // Mic read/stop failed — no audio to retry, but the message is still worth queueing.
                _retryAction = null;
                _notifications.Error(ex.Message);
                Phase = AppPhase.Error(ex.Message);
                _hotkeys.DisarmCancelHotkey();
                return;
            }

            // Store the recording first so it survives transcription failures/crashes and
            // stays retryable regardless of outcome.
            var rec = _store.Ingest(wavPath, RecordingSource.Recorded, null, true);

            await RunPipelineAsync(rec.Id, _store.FilePath(rec));
        }

        // Re-runs the full pipeline for an existing stored recording, delivering to the
        // clipboard only. No-op unless nothing else is in flight and the recording
        // actually has audio.
        public async Task RetryStoredAsync(Guid recordingId)
        {
            if (!Phase.CanStartRecording)
            {
                return;
            }

            var rec = _store.Find(recordingId);
            if (rec is null || !rec.HasAudio)
            {
                return;
            }

            _retryAction = null;
            // A stored re-run always forces clipboard output, because the window that was focused
            // when it was recorded is not assumed to be the target now.
            await RunPipelineAsync(rec.Id, _store.FilePath(rec), OutputMode.ClipboardOnly);
        }

        // The shared transcribe->refine->deliver->history pipeline, for both a fresh
        // recording and a re-run of an existing stored one.
        private async Task RunPipelineAsync(
            Guid recordingId,
            string audioPath,
            OutputMode? forceOutputMode = null)
        {
            // Armed again here because stored re-runs do not pass through BeginRecordingAsync.
            _hotkeys.ArmCancelHotkey();

            var mode = _settings.Get("processingMode", ProcessingMode.Online);
            Phase = mode == ProcessingMode.Offline ? AppPhase.Transcribing : AppPhase.Uploading;

            // A new source is created per run; CancelInFlight cancels whichever one is current.
            _currentCts = new CancellationTokenSource();
            try
            {
                var language = _settings.Get("preferredLanguage", "en") ?? "en";

                // Imported audio gets a prepared copy (compact for Online, WAV for Offline)
                // before it goes through the engine; the source stays in place and the
                // prepared copy is deleted again below regardless of outcome. A preparation
                // failure is not fatal: the raw path still transcribes.
                var uploadPath = audioPath;
                var usingPreparedTempFile = false;
                string? preparedTempPath = null;
                if (_store.Find(recordingId)?.Source == RecordingSource.Imported)
                {
                    try
                    {
                        preparedTempPath = mode == ProcessingMode.Online
                            ? await _audioPreparer.PrepareCompactAsync(audioPath, _currentCts.Token)
                            : await _audioPreparer.PrepareWavAsync(audioPath, _currentCts.Token);
                        uploadPath = preparedTempPath;
                        // Offline keeps this flag false even with a prepared WAV, so the flag
                        // marks only the compact upload copy for the engine.
                        usingPreparedTempFile = mode == ProcessingMode.Online;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it reaches the outer handler instead of
                        // being swallowed as a preparation failure.
                        throw;
                    }
                    catch (Exception)
                    {
                        // On failure uploadPath is still the original audio path, so transcription
                        // goes ahead on the raw file.
                        usingPreparedTempFile = false;
                    }
                }

                string text;
                try
                {
                    text = await _engine.TranscribeAsync(uploadPath, language, usingPreparedTempFile, _currentCts.Token);
                }
                finally
                {
                    // The prepared copy is deleted whether transcription succeeds, fails or is
                    // cancelled; only an IOException from the delete is ignored.
                    if (preparedTempPath is not null)
                    {
                        try { File.Delete(preparedTempPath); }
                        catch (IOException) { /* already gone — nothing to do */ }
                    }
                }

                var trimmed = text.Trim();
                // Whitespace-only output is treated as nothing said: the recording is removed and
                // the run ends as Cancelled, with no retry.
                if (trimmed.Length == 0)
                {
                    var toDiscard = _store.Find(recordingId);
                    if (toDiscard is not null)
                    {
                        _store.Delete(toDiscard);
                    }
                    Phase = AppPhase.Cancelled;
                    return;
                }

                // Refinement silently falls back to the raw transcript on any failure so a
                // flaky LLM pass never costs the user words.
                var finalText = trimmed;
                var wasRefined = false;

                // Refinement needs a non-free plan and a current token; without a token it is
                // skipped silently and the raw text is kept.
                if (_settings.Get("refineWithLLM", true) && _account.CurrentPlan != UserPlan.Free)
                {
                    var token = _account.CurrentToken;
                    if (token is not null)
                    {
                        Phase = AppPhase.Refining;
                        try
                        {
                            finalText = await _refinement.RefineAsync(
                                token,
                                trimmed,
                                language,
                                _currentCts.Token);
                            wasRefined = true;
                        }
                        catch
                        {
                            finalText = trimmed;
                        }
                    }
                }

                // Snapshot the foreground window before delivery changes it — this is where
                // the deliveredTo provenance comes from.
                var destination = _deliveryDestinations.SnapshotForegroundApp();

                // An explicit parameter wins, else whatever the picker last saved.
                var outputMode = forceOutputMode ?? _settings.Get("outputMode", OutputMode.PasteAtCursor);
                var delivery = await _output.DeliverAsync(finalText, outputMode, _currentCts.Token);

                var label = delivery.Kind == OutputDeliveryKind.Pasted
                    ? "Hey, transcribed"
                    : "Copied to clipboard";

                NotifyDelivery(delivery, finalText, forceOutputMode);

                // Store updates happen only after a successful delivery, so a delivery exception
                // marks the recording Failed instead.
                _store.UpdateStatus(recordingId, RecordingStatus.Succeeded(finalText));
                _store.SetLanguage(recordingId, language);
                _store.SetOnline(recordingId, mode == ProcessingMode.Online);
                _store.SetRefined(recordingId, wasRefined);
                // The raw transcript is kept only when refinement changed the source of the text;
                // otherwise the final text already is the raw text.
                _store.SetRawTranscript(recordingId, wasRefined ? trimmed : null);
                if (destination is not null)
                {
                    _store.SetDeliveredTo(recordingId, destination);
                }

                _retryAction = null;
                Phase = AppPhase.Done(label);
            }
            catch (OperationCanceledException)
            {
                // CancelInFlight already set Cancelled with the right message.
                if (Phase.Kind != AppPhaseKind.Cancelled)
                {
                    Phase = AppPhase.Idle;
                }
            }
            catch (Exception ex)
            {
                _store.UpdateStatus(recordingId, RecordingStatus.Failed(ex.Message));
                // The retry replays the same audio path and output mode, so a failed stored re-run
                // still retries to the clipboard only.
                _retryAction = () => RunPipelineAsync(recordingId, audioPath, forceOutputMode);
                _notifications.Error(ex.Message);
                Phase = AppPhase.Error(ex.Message);
            }
            finally
            {
                _hotkeys.DisarmCancelHotkey();
                // Cleared in every outcome so a later CancelInFlight cannot cancel a source that
                // has already been disposed.
                _currentCts?.Dispose();
                _currentCts = null;
            }
        }

        // Queues the post-delivery notification: Info banner when
        // `showNotificationOnComplete` is on, Error banner only when pasting itself failed
        // and fell back to the clipboard.
        private void NotifyDelivery(OutputDeliveryResult delivery, string text, OutputMode? forceOutputMode)
        {
            var showOnComplete = _settings.Get("showNotificationOnComplete", false);
            switch (delivery.Kind)
            {
                case OutputDeliveryKind.Pasted:
                    if (showOnComplete)
                    {
                        _notifications.Info("Pasted: " + Snippet(text));
                    }
                    break;
                case OutputDeliveryKind.ClipboardOnly:
                    if (showOnComplete)
                    {
                        _notifications.Info("Copied to clipboard.");
                    }
                    else if (forceOutputMode == OutputMode.ClipboardOnly)
                    {
                        _notifications.Info("Transcript copied to clipboard.");
                    }
                    break;
                case OutputDeliveryKind.ClipboardFallback:
                    // The fallback banner shows whatever the setting, since the user expected a
                    // paste that did not happen.
                    _notifications.Error(delivery.Reason ?? "Could not paste — copied to clipboard instead.");
                    break;
            }
        }

        private static string Snippet(string text)
        {
            var trimmed = text.Trim();
            // Worked example: a 100-character transcript keeps its first 60 characters, drops
            // trailing spaces and adds "…".
            return trimmed.Length > 60 ? trimmed[..60].TrimEnd() + "…" : trimmed;
        }

        public void CancelInFlight()
        {
            switch (Phase.Kind)
            {
                case AppPhaseKind.Idle:
                case AppPhaseKind.Done:
                case AppPhaseKind.Cancelled:
                    return;
                case AppPhaseKind.Error:
                    // Escape on a transient error falls through to a plain silent Idle.
                    _retryAction = null;
                    Phase = AppPhase.Idle;
                    _hotkeys.DisarmCancelHotkey();
                    return;
                // This covers Recording, Uploading, Transcribing and Refining: it stops capture
                // and cancels the pipeline token, and setting Cancelled here is what the
                // pipeline's cancel handler relies on.
                default:
                    _autoStop.Disarm();
                    _currentCts?.Cancel();
                    _recording.Cancel();
                    Phase = AppPhase.Cancelled;
                    _hotkeys.DisarmCancelHotkey();
                    return;
            }
        }
    }
}
