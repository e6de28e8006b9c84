/*
 * Lists the store's recordings newest first, one card per recording, and rebuilds the whole list
 * on every store change, when the player reaches the end of a recording, and after each local
 * action. Per-row UI state (the row being edited and its draft text, the rows showing changes, the
 * recording in the player) lives in fields keyed by recording id, so it survives each rebuild.
 * Waveform peaks are decoded asynchronously once per recording and cached. Edits, deletions and
 * retries go to the store or the coordinator, whose Changed event brings the re-render. Closing
 * the window unsubscribes from the store and disposes the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using CYREZA.App.Design;
using CYREZA.Core.App;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Recording;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Pickers;

namespace CYREZA.App.Views.Transcripts;

/// <summary>
/// The recordings history, newest first, built in code from the same brushes and ButtonPalette
/// as the Settings page. Re-rendered from the store on every change.
/// </summary>
public sealed partial class TranscriptsPage
{
    /// <summary>One waveform bar per bucket: 3 px bars with 1 px gaps fill a 320 px strip.</summary>
    private const int WaveformBuckets = 80;
    /// <summary>
    /// Height in pixels of the loudest bucket's bar.
    /// </summary>
    private const double WaveformHeight = 28;

    private readonly Window _window;
    private readonly AppCoordinator _coordinator;
    private readonly IHotkeyManager _hotkeys;
    private readonly IWaveformExtractor _waveforms;
    /// <summary>
    /// Taken on the constructing (UI) thread, which is where Store.Changed re-renders land.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// A single player is shared by every row, so only one recording is loaded at a time.
    /// </summary>
    private readonly MediaPlayer _player = new();
    /// <summary>Decoded once per recording; a render must not decode every file again.</summary>
    private readonly Dictionary<Guid, float[]> _peaks = new();
    /// <summary>
    /// Ids of refined recordings whose diff is shown. Show changes and Hide changes toggle an id,
    /// and Delete clears it.
    /// </summary>
    private readonly HashSet<Guid> _showingChanges = new();
    /// <summary>The recording loaded in the player, and whether it is playing or paused. Kept
    /// here because the player's own state changes asynchronously after Play.</summary>
    private Guid? _playingId;
    private bool _isPlaying;
    /// <summary>
    /// At most one row is in edit mode at a time; BuildBody shows the editor for that id.
    /// </summary>
    private Guid? _editingId;
    /// <summary>What the edit box holds, kept so a re-render during an edit does not lose it.</summary>
    private string _editDraft = "";

    /// <summary>
    /// Assigned in CacheResources before the first Render.
    /// </summary>
    private Brush _textPrimary = null!;
    private Brush _textSecondary = null!;
    private Brush _textTertiary = null!;
    private Brush _cardBackground = null!;
    private Brush _cardStroke = null!;
    private Brush _controlFillDefault = null!;
    private Brush _controlFillSecondary = null!;
    private Brush _accent = null!;
    private Brush _red = null!;
    private Brush _butter = null!;
    private FontFamily _mono = null!;

    public TranscriptsPage(Window window, AppCoordinator coordinator, IHotkeyManager hotkeys, IWaveformExtractor waveforms)
    {
        InitializeComponent();
        _window = window;
        _coordinator = coordinator;
        _hotkeys = hotkeys;
        _waveforms = waveforms;
        // Must come before Render, which reads these brushes.
        CacheResources();
        ButtonPalette.ApplyToolbarPalette(ImportButton);
        // The store raises Changed from whichever thread changed it (the pipeline runs off the UI
        // thread at times), so the re-render is marshalled.
        EventHandler onStoreChanged = (_, _) => _dispatcherQueue.TryEnqueue(Render);
        _coordinator.Store.Changed += onStoreChanged;
        // The store outlives the window (the shell is rebuilt on every open), so a closed
        // window's page stops listening and lets go of its player.
        _window.Closed += (_, _) =>
        {
            _coordinator.Store.Changed -= onStoreChanged;
            // Disposes the player that all rows share.
            _player.Dispose();
        };
        // MediaEnded is marshalled onto the UI thread, and the state is cleared so that row shows
        // the play glyph again.
        _player.MediaEnded += (_, _) => _dispatcherQueue.TryEnqueue(() =>
        {
            _playingId = null;
            _isPlaying = false;
            Render();
        });
        Render();
    }

    private void CacheResources()
    {
        var r = new ThemeResources(_window);
        _textPrimary = (Brush)r["TextFillColorPrimaryBrush"];
        _textSecondary = (Brush)r["TextFillColorSecondaryBrush"];
        _textTertiary = (Brush)r["TextFillColorTertiaryBrush"];
        _cardBackground = (Brush)r["CardBackgroundFillColorDefaultBrush"];
        _cardStroke = (Brush)r["CardStrokeColorDefaultBrush"];
        _controlFillDefault = (Brush)r["ControlFillColorDefaultBrush"];
        _controlFillSecondary = (Brush)r["ControlFillColorSecondaryBrush"];
        _accent = (Brush)r["WinAccentBrush"];
        // Red is used for the failure text; butter highlights added words in the diff.
        _red = (Brush)r["CYREZARedBrush"];
        _butter = (Brush)r["CYREZAButterBrush"];
        _mono = (FontFamily)r["CYREZAMonoFont"];
    }

    private void Render()
    {
        ListHost.Children.Clear();
        // Sorted into a new list, newest first, by CreatedAt.
        var recordings = _coordinator.Store.Recordings.OrderByDescending(r => r.CreatedAt).ToList();
        // Only exactly 1 takes the singular form.
        SubtitleText.Text = recordings.Count == 1 ? "1 recording" : $"{recordings.Count} recordings";

        // With nothing stored, a hint naming the hotkey replaces the list, and the method returns
        // before the loop.
        if (recordings.Count == 0)
        {
            ListHost.Children.Add(new TextBlock
            {
                Text = $"No transcripts yet. Press {_hotkeys.DefaultComboDisplay} anywhere to dictate.",
                FontSize = 14,
                Foreground = _textSecondary,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        foreach (StoredRecording recording in recordings)
        {
            ListHost.Children.Add(BuildRow(recording));
        }
    }

    // ---------- One recording ----------

    private FrameworkElement BuildRow(StoredRecording rec)
    {
        // Each card holds, in order, the meta line, the body, the audio strip when there is one,
        // and the actions.
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(BuildMetaLine(rec));
        stack.Children.Add(BuildBody(rec));
        if (rec.HasAudio)
        {
            stack.Children.Add(BuildAudioStrip(rec));
        }
        stack.Children.Add(BuildActions(rec));

        return new Border
        {
            Background = _cardBackground,
            BorderBrush = _cardStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 14, 18, 14),
            Child = stack,
        };
    }

    private FrameworkElement BuildMetaLine(StoredRecording rec)
    {
        // "g" is the culture's short date and short time.
        var parts = new List<string> { rec.CreatedAt.LocalDateTime.ToString("g") };
        if (rec.Duration is { } duration)
        {
            // Minutes are not wrapped into hours: 125 s reads "2:05", and 61 minutes reads
            // "61:00".
            parts.Add($"{(int)duration.TotalMinutes}:{duration.Seconds:D2}");
        }
        if (!string.IsNullOrEmpty(rec.Language))
        {
            parts.Add(rec.Language.ToUpperInvariant());
        }
        // Null means the engine was not recorded (older notes), so nothing is shown for it.
        if (rec.WasOnline is { } online)
        {
            parts.Add(online ? "Online" : "Offline");
        }
        // WasRefined is a nullable bool; comparing with true leaves out both false and null.
        if (rec.WasRefined == true)
        {
            parts.Add("Refined");
        }
        if (rec.DeliveredTo is { } destination)
        {
            parts.Add("→ " + destination.AppName);
        }
        if (rec.Source == RecordingSource.Imported)
        {
            parts.Add("Imported");
        }
        // The parts are joined with spaced middle dots, so missing parts leave no gaps.
        return new TextBlock
        {
            Text = string.Join("  ·  ", parts),
            FontFamily = _mono,
            FontSize = 11,
            Foreground = _textTertiary,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    private FrameworkElement BuildBody(StoredRecording rec)
    {
        // Failed, awaiting and processing recordings return a status line here; every other kind
        // falls through to the transcript.
        switch (rec.Status.Kind)
        {
            case RecordingStatusKind.Failed:
                return BodyText($"Failed: {rec.Status.Error}", _red);
            case RecordingStatusKind.Awaiting:
                return BodyText("Waiting to be transcribed…", _textSecondary);
            case RecordingStatusKind.Processing:
                return BodyText("Transcribing…", _textSecondary);
        }

        // A null transcript is shown as empty text.
        string transcript = rec.Status.Transcript ?? "";
        // Edit mode wins over the diff view when both apply.
        if (_editingId == rec.Id)
        {
            return BuildEditor(rec);
        }
        // The diff needs both the toggle and a stored raw transcript.
        if (_showingChanges.Contains(rec.Id) && rec.RawTranscript is { } raw)
        {
            return BuildDiff(raw, transcript);
        }
        return BodyText(transcript, _textPrimary);
    }

    private TextBlock BodyText(string text, Brush foreground) => new()
    {
        Text = text,
        FontSize = 14,
        Foreground = foreground,
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };

    private FrameworkElement BuildEditor(StoredRecording rec)
    {
        // Seeded from _editDraft rather than the transcript, so a re-render in the middle of an
        // edit keeps what was typed.
        var box = new TextBox
        {
            Text = _editDraft,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
        };
        // Every keystroke is copied into the draft field, the only place the edit survives a
        // rebuild.
        box.TextChanged += (_, _) => _editDraft = box.Text;

        var save = ActionButton("Save", () =>
        {
            // Cleared first: UpdateTranscript raises Changed, and that render shows the saved text.
            _editingId = null;
            _coordinator.Store.UpdateTranscript(rec.Id, _editDraft);
        });
        // Save gets the accent fill with white text so it stands apart from Cancel.
        ButtonPalette.SetPalette(save, _accent, _accent, _accent,
            new SolidColorBrush(Colors.White), new SolidColorBrush(Colors.White),
            new SolidColorBrush(Colors.Transparent));
        var cancel = ActionButton("Cancel", () =>
        {
            // Cancel only leaves edit mode; the next Edit click seeds the draft afresh from the
            // transcript.
            _editingId = null;
            Render();
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(box);
        stack.Children.Add(buttons);
        return stack;
    }

    /// <summary>
    /// The refinement's changes against the raw transcript: removed words struck through, added
    /// words highlighted, and the number of edited spans.
    /// </summary>
    private FrameworkElement BuildDiff(string raw, string transcript)
    {
        IReadOnlyList<DiffSegment> segments = TranscriptDiff.Compute(raw, transcript);
        var text = new TextBlock { FontSize = 14, Foreground = _textPrimary, TextWrapping = TextWrapping.Wrap };
        // A single highlighter collects the range of every added segment.
        var added = new TextHighlighter { Background = _butter };
        // A running character count of the TextBlock's text, used to place each highlight range.
        int offset = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            // Segments are word runs, so a space goes between each pair.
            string separator = i == 0 ? "" : " ";
            var run = new Run { Text = separator + segments[i].Text };
            if (segments[i].Kind == DiffKind.Removed)
            {
                run.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
                run.Foreground = _textTertiary;
            }
            else if (segments[i].Kind == DiffKind.Added)
            {
                // The range skips the leading space: for segments "a" and added "b", the second
                // run is " b" at offset 1, so the highlight starts at 2 with length 1.
                added.Ranges.Add(new TextRange { StartIndex = offset + separator.Length, Length = segments[i].Text.Length });
            }
            text.Inlines.Add(run);
            // Advances by the whole run, separator included, so later ranges stay aligned.
            offset += run.Text.Length;
        }
        // Attached once, after every range has been added.
        text.TextHighlighters.Add(added);

        // The caption uses the singular only when exactly one edit is counted.
        int edits = TranscriptDiff.CountEdits(segments);
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(text);
        stack.Children.Add(new TextBlock
        {
            Text = edits == 1 ? "1 edit" : $"{edits} edits",
            FontSize = 11,
            Foreground = _textSecondary,
        });
        return stack;
    }

    // ---------- Audio ----------

    private FrameworkElement BuildAudioStrip(StoredRecording rec)
    {
        // Only the loaded recording, while playing, shows the pause state; a paused or different
        // row shows play.
        bool playing = _playingId == rec.Id && _isPlaying;
        // The glyph switches on the same flag as the tooltip below.
        var playButton = new Button
        {
            Content = new FontIcon { Glyph = playing ? "\uE769" : "\uE768", FontSize = 12 },
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(0),
        };
        ButtonPalette.SetPalette(playButton, _controlFillSecondary, _controlFillDefault, _controlFillDefault,
            _textPrimary, _textPrimary, new SolidColorBrush(Colors.Transparent));
        ToolTipService.SetToolTip(playButton, playing ? "Pause" : "Play");
        playButton.Click += (_, _) => TogglePlayback(rec);

        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1,
            Height = WaveformHeight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Cached peaks are drawn at once; otherwise the bars start empty and fill in when decoding
        // ends.
        if (_peaks.TryGetValue(rec.Id, out float[]? peaks))
        {
            DrawWaveform(bars, peaks);
        }
        else
        {
            LoadWaveform(rec, bars);
        }

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        strip.Children.Add(playButton);
        strip.Children.Add(bars);
        return strip;
    }

    private void TogglePlayback(StoredRecording rec)
    {
        // Loading a different recording sets the source and resets the flag to false, so the
        // toggle below starts it playing.
        if (_playingId != rec.Id)
        {
            _playingId = rec.Id;
            _isPlaying = false;
            _player.Source = MediaSource.CreateFromUri(new Uri(_coordinator.Store.FilePath(rec)));
        }
        // The same row's button alternates between Play and Pause.
        _isPlaying = !_isPlaying;
        if (_isPlaying)
        {
            _player.Play();
        }
        else
        {
            _player.Pause();
        }
        // Re-rendered so the glyph and tooltip follow the new state.
        Render();
    }

    /// <summary>The player holds the file open, so it lets go before the file is deleted.</summary>
    private void ReleasePlayer(Guid recordingId)
    {
        // Other recordings leave the player untouched.
        if (_playingId != recordingId) return;
        _player.Pause();
        // Clearing the source is what releases the file.
        _player.Source = null;
        _playingId = null;
        _isPlaying = false;
    }

    /// <summary>
    /// Any exception is caught inside, so this async void never throws into the caller. The peaks
    /// are cached even if a later render has replaced this panel, so the next render draws them
    /// from the cache.
    /// </summary>
    private async void LoadWaveform(StoredRecording rec, StackPanel bars)
    {
        try
        {
            // Asks for 80 buckets, one per bar in the strip.
            float[] peaks = await _waveforms.ExtractPeaksAsync(_coordinator.Store.FilePath(rec), WaveformBuckets);
            _peaks[rec.Id] = peaks;
            DrawWaveform(bars, peaks);
        }
        catch (Exception)
        {
            // An undecodable file keeps its play button but shows no waveform.
        }
    }

    private void DrawWaveform(StackPanel bars, float[] peaks)
    {
        // Cleared first, so drawing twice into the same panel does not double the bars.
        bars.Children.Clear();
        // Zero for an empty array, which gives every bar the 2 px baseline.
        float loudest = peaks.Length == 0 ? 0 : peaks.Max();
        foreach (float peak in peaks)
        {
            // Scaled to the loudest bucket so quiet recordings still show their shape; silence
            // keeps a 2 px baseline.
            double fraction = loudest > 0 ? peak / loudest : 0;
            // With the loudest bucket at 0.5, a bucket at 0.25 is 0.5 × 28 = 14 px tall.
            bars.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 3,
                Height = Math.Max(2, fraction * WaveformHeight),
                RadiusX = 1,
                RadiusY = 1,
                Fill = _accent,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
    }

    // ---------- Actions ----------

    private FrameworkElement BuildActions(StoredRecording rec)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Copy, Edit and Show changes are offered only for succeeded recordings.
        string? transcript = rec.Status.Kind == RecordingStatusKind.Succeeded ? rec.Status.Transcript : null;

        if (transcript is not null)
        {
            actions.Children.Add(ActionButton("Copy", () => CopyToClipboard(transcript)));
            // Edit seeds the draft with the current transcript before entering edit mode.
            actions.Children.Add(ActionButton("Edit", () =>
            {
                _editingId = rec.Id;
                _editDraft = transcript;
                Render();
            }));
            if (rec.WasRefined == true && rec.RawTranscript is not null)
            {
                bool showing = _showingChanges.Contains(rec.Id);
                actions.Children.Add(ActionButton(showing ? "Hide changes" : "Show changes", () =>
                {
                    // Remove returns false when the id was absent, in which case it is added, so
                    // one click toggles the id.
                    if (!_showingChanges.Remove(rec.Id))
                    {
                        _showingChanges.Add(rec.Id);
                    }
                    Render();
                }));
            }
        }
        // Retry and Delete audio need the stored audio file.
        if (rec.HasAudio)
        {
            // A re-run transcribes the stored audio again and delivers to the clipboard.
            actions.Children.Add(ActionButton("Retry", () => _ = _coordinator.RetryStoredAsync(rec.Id)));
            // The player releases the file before the store deletes the audio.
            actions.Children.Add(ActionButton("Delete audio", () =>
            {
                ReleasePlayer(rec.Id);
                _coordinator.Store.DeleteAudioOnly(rec.Id);
            }));
        }

        // The confirmation runs as a discarded task, so the click handler returns at once.
        var delete = ActionButton("Delete", () => _ = ConfirmDeleteAsync(rec));
        ButtonPalette.ApplyDangerPalette(delete);
        actions.Children.Add(delete);
        return actions;
    }

    private Button ActionButton(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
        };
        // Transparent at rest with the secondary fill in the next two positions, primary text and
        // a card-stroke border.
        ButtonPalette.SetPalette(button,
            new SolidColorBrush(Colors.Transparent),
            _controlFillSecondary,
            _controlFillSecondary,
            _textPrimary,
            _textPrimary,
            _cardStroke);
        button.Click += (_, _) => onClick();
        return button;
    }

    private static void CopyToClipboard(string text)
    {
        // The transcript goes to the clipboard as plain text.
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    private async System.Threading.Tasks.Task ConfirmDeleteAsync(StoredRecording rec)
    {
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var confirm = new ContentDialog
        {
            Title = "Delete this recording?",
            Content = "Its transcript and audio are deleted from this device. This can't be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Only Delete goes ahead: the player releases the file and the cached state for the id is
        // dropped before the store deletes the recording.
        if (await confirm.ShowAsync() == ContentDialogResult.Primary)
        {
            ReleasePlayer(rec.Id);
            _showingChanges.Remove(rec.Id);
            _peaks.Remove(rec.Id);
            _coordinator.Store.Delete(rec);
        }
    }

    // ---------- Import ----------

    private async void OnImportClicked(object sender, RoutedEventArgs e)
    {
        // The picker lists only the audio and video extensions added below.
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.MusicLibrary };
        foreach (string type in new[] { ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".wma", ".mp4" })
        {
            picker.FileTypeFilter.Add(type);
        }
        // An unpackaged app's picker needs the owning window's handle.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(_window));
        // Null when the picker is cancelled, and nothing is imported.
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        try
        {
            // The source stays where it is; the store keeps its own copy. The re-run is what
            // prepares imported audio (IAudioPreparer) before transcribing it.
            StoredRecording rec = _coordinator.Store.Ingest(file.Path, RecordingSource.Imported, null, move: false);
            // Awaited inside the try, so a failed re-run also ends in the error dialog.
            await _coordinator.RetryStoredAsync(rec.Id);
        }
        catch (Exception ex)
        {
            // The exception's message is shown in a dialog rather than left uncaught in this async
            // void handler.
            var failed = new ContentDialog
            {
                Title = "Couldn't import that file",
                Content = ex.Message,
                CloseButtonText = "OK",
                XamlRoot = RootGrid.XamlRoot,
            };
            await failed.ShowAsync();
        }
    }
}
