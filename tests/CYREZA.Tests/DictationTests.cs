/*
 * Runs AppCoordinator's dictation pipeline against the Dictation harness: it signs in, records
 * through FakeMic, then checks the final phase, the text handed to output and the entry written to
 * RecordingsStore. The cases cover a hotkey-driven recording, a free plan refused, an empty or
 * failed transcription with retry, cancel while recording, clipboard-only output, a refinement
 * failure, the offline local engine, model download retries and imported audio. Hotkey presses and
 * retries run without being awaited, so those tests poll the phase with TestPaths.WaitFor; the
 * others await BeginRecordingAsync and EndRecordingAndProcessAsync directly.
 */
using CYREZA.Core.App;
using CYREZA.Core.Output;
using CYREZA.Core.Recording;
using CYREZA.Core.Settings;
using CYREZA.Core.Transcription;

namespace CYREZA.Tests;

public class DictationTests
{
    [Fact]
    public async Task Hotkey_dictation_transcribes_refines_pastes_and_stores_the_recording()
    {
        var d = new Dictation();
        // Paid true makes the details endpoint report pro_monthly; with a free plan the recording
        // would be refused before it starts.
        await d.SignInAsync(paid: true);

        // The first toggle starts recording and the second stops it; neither call is awaited, so
        // the phase is polled after each.
        d.Hotkeys.PressToggle();
        await TestPaths.WaitFor(() => d.Coordinator.Phase.Kind == AppPhaseKind.Recording);
        d.Hotkeys.PressToggle();
        await TestPaths.WaitFor(() => d.Coordinator.Phase.Kind == AppPhaseKind.Done);

        // The cloud transcript is hello world and the refine endpoint returns Hello, world., so
        // the refined text is delivered, pasted at the cursor because the output mode was left
        // unchanged.
        Assert.Equal(("Hello, world.", OutputMode.PasteAtCursor), Assert.Single(d.Output.Delivered));
        Assert.Equal("Hey, transcribed", d.Coordinator.Phase.Message);
        var rec = Assert.Single(d.Store.Recordings);
        Assert.Equal(RecordingStatusKind.Succeeded, rec.Status.Kind);
        Assert.Equal("Hello, world.", rec.Status.Transcript);
        // RawTranscript keeps the unrefined text next to the refined one in Status.
        Assert.Equal("hello world", rec.RawTranscript);
        Assert.True(rec.WasRefined);
        Assert.True(rec.WasOnline);
        Assert.Equal("en", rec.Language);
        // DeliveredTo comes from FakeForeground's snapshot of the focused app.
        Assert.Equal("Notepad", rec.DeliveredTo.AppName);
        // FakeMic writes a 1.5 second WAV, and the stored duration matches it.
        Assert.Equal(TimeSpan.FromSeconds(1.5), rec.Duration);
        Assert.True(File.Exists(d.Store.FilePath(rec)));
        Assert.Equal(1, d.Coordinator.HotkeyPressCount);
    }

    [Fact]
    public async Task A_free_plan_is_refused_with_the_upgrade_window_and_nothing_is_recorded()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: false);
        var upgradeShown = 0;
        // The callback is counted to prove the upgrade window is asked for exactly once.
        d.Coordinator.OnShowUpgrade = () => upgradeShown++;

        await d.RecordAsync();

        Assert.Equal(1, upgradeShown);
        Assert.Equal(AppPhase.Error("Pro plan required."), d.Coordinator.Phase);
        // The microphone never started and no process-note call went out, so the plan is checked
        // before capture.
        Assert.Equal(0, d.Mic.Starts);
        Assert.Empty(d.Store.Recordings);
        Assert.Equal(0, d.Cloud.Count("/process-note"));
    }

    [Fact]
    public async Task An_empty_transcript_deletes_the_recording_and_ends_cancelled()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);
        // Both transcript segments are blank, so the joined transcript is empty.
        d.Cloud.Transcript = [" ", ""];

        await d.RecordAsync();

        Assert.Equal(AppPhaseKind.Cancelled, d.Coordinator.Phase.Kind);
        Assert.Empty(d.Store.Recordings);
        Assert.Empty(d.Output.Delivered);
        // The WAV file is removed from the user's folder as well as the index entry.
        Assert.Empty(Directory.GetFiles(Path.Combine(d.Dir, "Recordings", "user-1"), "*.wav"));
    }

    [Fact]
    public async Task A_failed_transcription_is_stored_as_failed_and_retry_replays_it()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);
        // A 500 from process-note fails the cloud transcription, and the status shows up in the
        // stored error text.
        d.Cloud.ProcessStatus = System.Net.HttpStatusCode.InternalServerError;

        await d.RecordAsync();

        Assert.True(d.Coordinator.Phase.IsError);
        var failed = Assert.Single(d.Store.Recordings);
        Assert.Equal(RecordingStatusKind.Failed, failed.Status.Kind);
        Assert.Contains("HTTP 500", failed.Status.Error);
        // The failure is also sent to the notification service's Error, which the harness stores
        // with an error: prefix.
        Assert.Contains(d.Notifications.Messages, m => m.StartsWith("error: "));

        d.Cloud.ProcessStatus = System.Net.HttpStatusCode.OK;
        // RetryLastOperation is not awaited, so the Done phase is polled.
        d.Coordinator.RetryLastOperation();
        await TestPaths.WaitFor(() => d.Coordinator.Phase.Kind == AppPhaseKind.Done);

        var retried = Assert.Single(d.Store.Recordings);
        // The retry reuses the same stored entry instead of adding a second one.
        Assert.Equal(failed.Id, retried.Id);
        Assert.Equal(("Hello, world.", OutputMode.PasteAtCursor), Assert.Single(d.Output.Delivered));
    }

    [Fact]
    public async Task Esc_while_recording_cancels_without_storing_anything()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);
        await d.Coordinator.BeginRecordingAsync();

        // PressCancel raises CancelRequested during recording; the end call that follows then
        // finds the session cancelled.
        d.Hotkeys.PressCancel();
        await d.Coordinator.EndRecordingAndProcessAsync();

        Assert.Equal(AppPhaseKind.Cancelled, d.Coordinator.Phase.Kind);
        Assert.True(d.Mic.Cancelled);
        Assert.Empty(d.Store.Recordings);
        Assert.Empty(d.Output.Delivered);
    }

    [Fact]
    public async Task Clipboard_only_output_copies_instead_of_pasting()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);
        // The output mode is changed in settings before recording, and delivery uses it.
        d.Settings.Set("outputMode", OutputMode.ClipboardOnly);

        await d.RecordAsync();

        Assert.Equal(("Hello, world.", OutputMode.ClipboardOnly), Assert.Single(d.Output.Delivered));
        Assert.Equal(AppPhase.Done("Copied to clipboard"), d.Coordinator.Phase);
    }

    [Fact]
    public async Task A_refinement_failure_keeps_the_raw_transcript()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);
        // Only the refine endpoint fails, with 502; transcription succeeds.
        d.Cloud.RefineStatus = System.Net.HttpStatusCode.BadGateway;

        await d.RecordAsync();

        Assert.Equal(AppPhaseKind.Done, d.Coordinator.Phase.Kind);
        Assert.Equal("hello world", Assert.Single(d.Output.Delivered).Text);
        var rec = Assert.Single(d.Store.Recordings);
        Assert.Equal("hello world", rec.Status.Transcript);
        // With refinement failed the entry is not marked refined and gets no separate raw
        // transcript, since the stored transcript already is the raw one.
        Assert.False(rec.WasRefined);
        Assert.Null(rec.RawTranscript);
    }

    [Fact]
    public async Task Offline_mode_transcribes_with_the_local_engine_and_uploads_nothing()
    {
        // A model file that is present but not a Whisper model: the local engine runs without a
        // download and fails on it, which shows the call went to the local engine.
        var d = new Dictation(modelFile: "not a model");
        await d.SignInAsync(paid: true);
        // processingMode Offline sends transcription through TranscriptionEngineRouter to the
        // local engine.
        d.Settings.Set("processingMode", ProcessingMode.Offline);
        var phases = new List<AppPhaseKind>();
        // Every phase seen through PropertyChanged is collected, so the test can check which
        // stages ran and not only the last one.
        d.Coordinator.PropertyChanged += (_, _) => phases.Add(d.Coordinator.Phase.Kind);

        await d.RecordAsync();

        Assert.Contains(AppPhaseKind.Transcribing, phases);
        // No Uploading phase and no process-note call: the audio was not sent to the cloud.
        Assert.DoesNotContain(AppPhaseKind.Uploading, phases);
        Assert.Equal(0, d.Cloud.Count("/process-note"));
        var rec = Assert.Single(d.Store.Recordings);
        Assert.Equal(RecordingStatusKind.Failed, rec.Status.Kind);
        // The stored error comes from the local engine rejecting the file that is not a model.
        Assert.Contains("whisper model", rec.Status.Error, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task A_model_download_that_fails_at_once_is_tried_again_on_the_next_call()
    {
        // A file stands where the model's folder should be made, so each download fails at once.
        var blocker = Path.Combine(TestPaths.NewFolder(), "Models");
        // An empty file named like the folder makes creating the Models directory fail.
        File.WriteAllText(blocker, "");
        var models = new WhisperModelManager(Path.Combine(blocker, "ggml-base.bin"));
        var changes = new List<ModelDownloadState>();
        // Reading State on each Changed event records the whole sequence of states.
        models.Changed += (_, _) => changes.Add(models.State);

        await Assert.ThrowsAnyAsync<IOException>(() => models.EnsureReadyAsync());
        await Assert.ThrowsAnyAsync<IOException>(() => models.EnsureReadyAsync());

        // Two calls give two Downloading then Failed pairs: the failure is not remembered, and
        // each call starts over.
        Assert.Equal(new[] { ModelDownloadState.Downloading, ModelDownloadState.Failed, ModelDownloadState.Downloading, ModelDownloadState.Failed }, changes);
    }

    [Fact]
    public async Task Imported_audio_is_prepared_transcribed_and_copied_leaving_the_source_in_place()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);
        // A two second WAV in its own folder plays the part of a file the user picks.
        var source = TestPaths.WriteWav(TestPaths.NewFolder(), 2);

        // With move false the store takes a copy, so the source file stays where it was.
        var rec = d.Store.Ingest(source, RecordingSource.Imported, null, move: false);
        // RetryStoredAsync is the path by which a stored imported entry gets transcribed.
        await d.Coordinator.RetryStoredAsync(rec.Id);

        Assert.True(File.Exists(source));
        var prepared = Assert.Single(d.Preparer.Prepared);
        // The import is re-encoded to a compact .m4a for upload, and that temporary file is
        // deleted afterwards.
        Assert.EndsWith(".m4a", prepared);
        Assert.False(File.Exists(prepared));
        Assert.Equal(1, d.Cloud.Count("/process-note"));
        // Imported text is copied to the clipboard even though the output mode was left at the
        // paste default.
        Assert.Equal(("Hello, world.", OutputMode.ClipboardOnly), Assert.Single(d.Output.Delivered));
        Assert.Equal(RecordingStatusKind.Succeeded, d.Store.Find(rec.Id)!.Status.Kind);
        Assert.Equal(TimeSpan.FromSeconds(2), rec.Duration);
    }
}
