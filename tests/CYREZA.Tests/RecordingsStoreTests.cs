/*
 * Tests RecordingsStore's per-user history: ingesting audio, reloading the index, deleting audio,
 * retention and the statistics it derives from entries. Seed serializes entries with enum names as
 * strings into u1's index.json, then loads them with SwitchUser, so statistics tests fix dates,
 * transcripts and apps exactly. Note builds a succeeded ten-second entry at an hour of a given
 * day, and Words builds a transcript of a given word count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CYREZA.Core.Recording;

namespace CYREZA.Tests;

public class RecordingsStoreTests
{
    /// <summary>
    /// Today follows the local clock and every date is relative to it, so the tests hold on any
    /// day.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Now);
    private readonly string _root = TestPaths.NewFolder();

    /// <summary>Writes a user's index.json as the store writes it, then loads it through
    /// SwitchUser — the path by which past history comes back at launch.</summary>
    private RecordingsStore Seed(params StoredRecording[] recordings)
    {
        var dir = Path.Combine(_root, "u1");
        Directory.CreateDirectory(dir);
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        File.WriteAllText(Path.Combine(dir, "index.json"), JsonSerializer.Serialize(recordings, options));
        var store = new RecordingsStore(_root);
        store.SwitchUser("u1");
        return store;
    }

    private static StoredRecording Note(DateOnly day, int hour, string text, bool? online = null, string app = "notepad", int minute = 0) => new()
    {
        Id = Guid.NewGuid(),
        CreatedAt = new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, minute))),
        Source = RecordingSource.Recorded,
        Status = RecordingStatus.Succeeded(text),
        Duration = TimeSpan.FromSeconds(10),
        WasOnline = online,
        DeliveredTo = new DeliveryDestination(app, app),
    };

    private static string Words(int n) => string.Join(' ', Enumerable.Repeat("word", n));

    [Fact]
    public void History_is_per_user_sized_from_the_wav_header_and_reloads_from_the_index()
    {
        var store = new RecordingsStore(_root);
        store.SwitchUser("u1");
        // A 2.5 second WAV goes into u1, its duration read from the header.
        var rec = store.Ingest(TestPaths.WriteWav(TestPaths.NewFolder(), 2.5), RecordingSource.Recorded, null);
        store.UpdateStatus(rec.Id, RecordingStatus.Succeeded("kept text"));
        var notWav = Path.Combine(TestPaths.NewFolder(), "clip.m4a");
        File.WriteAllBytes(notWav, new byte[64]);
        // The 64 zero bytes carry no WAV header, so no duration is read and Duration stays null.
        Assert.Null(store.Ingest(notWav, RecordingSource.Imported, null, move: false).Duration);

        store.SwitchUser("u2");
        // Switching to u2 shows only u2's history, which is empty.
        Assert.Empty(store.Recordings);

        // A new store over the same root proves u1's entries and status were persisted to disk.
        var reopened = new RecordingsStore(_root);
        reopened.SwitchUser("u1");
        var back = reopened.Find(rec.Id)!;
        // Two entries: the WAV and the unsized .m4a import.
        Assert.Equal(2, reopened.Recordings.Count);
        Assert.Equal(TimeSpan.FromSeconds(2.5), back.Duration);
        Assert.Equal("kept text", back.Status.Transcript);
        Assert.True(back.HasAudio);

        // An index that can't be read loads as no history, and the next write keeps it aside.
        var u3 = Path.Combine(_root, "u3");
        Directory.CreateDirectory(u3);
        // A truncated JSON array.
        File.WriteAllText(Path.Combine(u3, "index.json"), "[{ \"Id\": ");
        reopened.SwitchUser("u3");
        Assert.Empty(reopened.Recordings);
        reopened.Ingest(TestPaths.WriteWav(TestPaths.NewFolder(), 1), RecordingSource.Recorded, null);
        // The unreadable index is set aside with its contents unchanged, instead of being
        // overwritten by the new entry.
        Assert.Equal("[{ \"Id\": ", File.ReadAllText(Path.Combine(u3, "index.json.unreadable")));
    }

    [Fact]
    public void Deleting_audio_keeps_the_transcript_and_retention_drops_only_old_audio()
    {
        var store = new RecordingsStore(_root);
        store.SwitchUser("u1");
        var rec = store.Ingest(TestPaths.WriteWav(TestPaths.NewFolder(), 1), RecordingSource.Recorded, null);
        store.UpdateStatus(rec.Id, RecordingStatus.Succeeded("text"));
        var path = store.FilePath(rec);

        // DeleteAudioOnly removes the file and clears HasAudio but leaves the entry and its
        // transcript.
        store.DeleteAudioOnly(rec.Id);

        Assert.False(File.Exists(path));
        Assert.False(rec.HasAudio);
        Assert.Equal("text", rec.Status.Transcript);
        // With the only file gone the store reports zero audio bytes.
        Assert.Equal(0, store.TotalAudioBytes);

        // Retention: an entry 40 days old and one from today, both with audio on disk.
        var old = Note(Today.AddDays(-40), 9, "old");
        var fresh = Note(Today, 9, "fresh");
        // FileName is set by hand so each seeded entry points to a real file in u1's folder.
        old.FileName = "old.wav";
        fresh.FileName = "fresh.wav";
        Directory.CreateDirectory(Path.Combine(_root, "u1"));
        File.WriteAllText(Path.Combine(_root, "u1", "old.wav"), "a");
        File.WriteAllText(Path.Combine(_root, "u1", "fresh.wav"), "b");
        var seeded = Seed(old, fresh);

        // With 30 days of retention the 40-day-old entry is past the limit and today's is not.
        seeded.ApplyAudioRetention(TimeSpan.FromDays(30));

        Assert.False(seeded.Find(old.Id)!.HasAudio);
        Assert.False(File.Exists(Path.Combine(_root, "u1", "old.wav")));
        Assert.Equal("old", seeded.Find(old.Id)!.Status.Transcript);
        Assert.True(seeded.Find(fresh.Id)!.HasAudio);
    }

    [Fact]
    public void Streaks_count_consecutive_days_with_a_succeeded_note()
    {
        // A failed note today must not count; today still counts through the succeeded note at 9.
        var failedToday = Note(Today, 8, "x");
        failedToday.Status = RecordingStatus.Failed("boom");
        var store = Seed(
            Note(Today, 9, "a"), Note(Today.AddDays(-1), 9, "b"), Note(Today.AddDays(-2), 9, "c"),
            Note(Today.AddDays(-10), 9, "d"), Note(Today.AddDays(-11), 9, "e"), Note(Today.AddDays(-12), 9, "f"),
            Note(Today.AddDays(-13), 9, "g"), failedToday);

        // Today, yesterday and the day before give a current streak of 3; days -10 to -13 give
        // four in a row, the longest.
        Assert.Equal(3, store.CurrentStreak);
        Assert.Equal(4, store.LongestStreak);
    }

    [Fact]
    public void Daily_stats_have_one_entry_per_day_and_the_heatmap_quantizes_against_the_peak()
    {
        var store = Seed(
            Note(Today, 9, Words(10)),
            Note(Today.AddDays(-2), 9, Words(2)),
            Note(Today.AddDays(-2), 14, Words(3)),
            Note(Today.AddDays(-5), 9, Words(1)));

        // Seven days from six days ago to today inclusive, oldest first.
        var days = store.DailyStatsInRange(Today.AddDays(-6), Today);
        Assert.Equal(7, days.Count);
        Assert.Equal(Today.AddDays(-6), days[0].Day);
        // Index 4 is two days ago, 2 + 3 words from two notes; index 1 is five days ago with 1
        // word; index 6 is today with 10.
        Assert.Equal(new[] { 0, 1, 0, 0, 5, 0, 10 }, days.Select(d => d.Words));
        // Two ten-second notes on that day add up to 20 seconds.
        Assert.Equal(TimeSpan.FromSeconds(20), days[4].RecordingTime);

        // 84 days ending today, so today is index 83 and the peak with 10 words; the levels
        // checked below fit ceil(5 × words / 10).
        var heat = store.Heatmap84Days();
        Assert.Equal(84, heat.Count);
        Assert.Equal(5, heat[83]);   // today, the peak
        Assert.Equal(3, heat[81]);   // 5 of 10 words: ceil(2.5)
        Assert.Equal(1, heat[78]);   // 1 of 10 words still shows
        Assert.Equal(0, heat[82]);
    }

    [Fact]
    public void Best_day_names_its_top_app_and_busiest_two_hour_window()
    {
        // Today has 10 + 20 + 25 = 55 words, more than yesterday's 40, so today is the best day.
        var store = Seed(
            Note(Today, 9, Words(10), app: "slack", minute: 10),
            Note(Today, 10, Words(20), app: "word", minute: 30),
            Note(Today, 15, Words(25), app: "slack"),
            Note(Today.AddDays(-1), 9, Words(40)));

        var best = store.BestDayInRange(Today.AddDays(-6), Today)!.Value;

        Assert.Equal(Today, best.Day);
        Assert.Equal(55, best.Words);
        // slack has 10 + 25 = 35 words today against word's 20.
        Assert.Equal("slack", best.TopApp.ProcessName);
        // The notes at 9:10 and 10:30 fall in a window starting at 9 with 30 words, more than the
        // 25 at 15:00.
        Assert.Equal(9, best.PeakHourStart);
        // A range with no notes gives null.
        Assert.Null(store.BestDayInRange(Today.AddDays(-30), Today.AddDays(-20)));
    }

    [Fact]
    public void Engine_split_percentages_cover_known_engines_and_keep_unknown_words_apart()
    {
        var store = Seed(
            Note(Today, 9, Words(1), online: true),
            Note(Today, 10, Words(2), online: false),
            Note(Today, 11, Words(3), online: null));

        // WasOnline true counts as online, false as offline and null as unknown.
        var split = store.EngineSplitInRange(Today, Today);

        // Percentages use only known words: 1 of 3 rounds to 33 and 2 of 3 to 67, so the 3 unknown
        // words do not dilute them.
        Assert.Equal((33, 67), (split.OnlinePercent, split.OfflinePercent));
        Assert.Equal((1, 2, 3), (split.OnlineWords, split.OfflineWords, split.UnknownWords));
        Assert.Equal((1, 1, 1), (split.OnlineCount, split.OfflineCount, split.UnknownCount));
    }
}
