using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYREZA.Core.Recording;

/// <summary>
/// Owns recordings in memory with a per-user JSON index under
/// <c>%LOCALAPPDATA%\CYREZA\Recordings\&lt;userId&gt;\</c>, persisted
/// write-through on every mutation. Per-user isolation: <see cref="SwitchUser"/>
/// must be called after sign-in and before anything reads or writes — entirely
/// separate history per user. <see cref="LifetimeStats"/> reads the
/// in-memory list; the store already keeps full history, so this is a plain LINQ
/// sum over what's in memory, with no DB round trip.
/// </summary>
public sealed class RecordingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _root;
    private readonly List<StoredRecording> _recordings = new();
    private string? _userDir;

    public RecordingsStore() : this(RecordingsRoot()) { }

    public RecordingsStore(string rootDirectory)
    {
        _root = rootDirectory;
    }

    public IReadOnlyList<StoredRecording> Recordings => _recordings;

    /// <summary>Fires after a user switch and after every persisted change.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Point this store at one user's history folder and (re)load it. Called after
    /// sign-in and whenever the signed-in user changes — entirely separate history
    /// per user.
    /// </summary>
    public void SwitchUser(string? userId)
    {
        // Invalid file-name characters in the id become '_', so two ids that differ only in such
        // characters share one folder.
        string? dir = userId is null ? null : Path.Combine(_root, SanitizeForPath(userId));
        // Switching to the same user, or from signed-out to signed-out, returns early without
        // reloading, clearing or raising Changed.
        if (dir == _userDir) { return; }

        _userDir = dir;
        // The previous user's recordings are cleared before loading, so nothing carries over
        // between users, and a null user leaves the store empty.
        _recordings.Clear();
        if (_userDir is not null)
        {
            // The folder is created before loading so that the first Persist for a new user has
            // somewhere to write.
            Directory.CreateDirectory(_userDir);
            _recordings.AddRange(Load(_userDir));
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Absolute path to a recording's audio file, for playback.</summary>
    public string FilePath(StoredRecording recording) => Path.Combine(RequireUserDir(), recording.FileName);

    /// <summary>
    /// Register a finished recording: move/copy its file into the store, size it,
    /// and persist the index entry. <paramref name="sourcePath"/> may be a temp
    /// capture file or an imported file.
    /// </summary>
    public StoredRecording Ingest(
        string sourcePath,
        RecordingSource source,
        TimeSpan? duration,
        bool move = true)
    {
        string dir = RequireUserDir();
        var id = Guid.NewGuid();
        // The file name is the new id plus the source extension, so a source with no extension
        // gives an extension-less file.
        string fileName = id.ToString("N") + Path.GetExtension(sourcePath);
        string destination = Path.Combine(dir, fileName);

        // With overwrite set, a name clash replaces the file instead of throwing; a new Guid makes
        // a clash practically impossible.
        if (move) { File.Move(sourcePath, destination, overwrite: true); }
        else { File.Copy(sourcePath, destination, overwrite: true); }

        long fileSize = new FileInfo(destination).Length;
        // An explicit duration always wins; the WAV header is read only when the caller passed
        // null.
        TimeSpan? resolvedDuration = duration ?? EstimateWavDuration(destination);

        var recording = new StoredRecording
        {
            Id = id,
            CreatedAt = DateTimeOffset.Now,
            Duration = resolvedDuration,
            FileName = fileName,
            Source = source,
            Status = RecordingStatus.Awaiting,
            FileSize = fileSize,
        };
        // New recordings go to the front, which keeps the list newest first.
        _recordings.Insert(0, recording);
        Persist();
        return recording;
    }

    /// <summary>Update any recording's pipeline status and persist.</summary>
    public void UpdateStatus(Guid id, RecordingStatus status)
        => Mutate(id, r => r.Status = status);

    /// <summary>Record where a recording's text was actually delivered.</summary>
    public void SetDeliveredTo(Guid id, DeliveryDestination destination)
        => Mutate(id, r => r.DeliveredTo = destination);

    /// <summary>Record one recording's detected language, persisting it immediately.</summary>
    public void SetLanguage(Guid id, string language)
        => Mutate(id, r => r.Language = language);

    /// <summary>Record whether a recording was transcribed online or by the local tier.</summary>
    public void SetOnline(Guid id, bool? wasOnline)
        => Mutate(id, r => r.WasOnline = wasOnline);

    /// <summary>Record whether a recording was refined, persisting it immediately.</summary>
    public void SetRefined(Guid id, bool? wasRefined)
        => Mutate(id, r => r.WasRefined = wasRefined);

    /// <summary>
    /// Store the raw transcription output separately from the final text.
    /// </summary>
    public void SetRawTranscript(Guid id, string rawTranscript)
        => Mutate(id, r => r.RawTranscript = rawTranscript);

    /// <summary>Replace a finished recording's transcript in place (manual edit) and persist.</summary>
    public void UpdateTranscript(Guid id, string text)
        => Mutate(id, r =>
        {
            // Only a succeeded status carries a transcript, so an edit on any other status is
            // dropped silently, though it is still persisted and raises Changed.
            if (r.Status.Kind == RecordingStatusKind.Succeeded)
            {
                // The status is replaced with a copy via 'with' rather than changed in place.
                r.Status = r.Status with { Transcript = text };
            }
        });

    public StoredRecording? Find(Guid id) => _recordings.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Irreversibly erase everything about a recording: the index entry and its
    /// audio file. Text-only rows have no file at all, so this is only the index
    /// entry in that case.
    /// </summary>
    public void Delete(StoredRecording recording)
    {
        // The file is removed before the index entry, so a failed index write can leave an entry
        // without audio, which Load later clears.
        if (recording.HasAudio) { TryDeleteFile(FilePath(recording)); }
        _recordings.RemoveAll(r => r.Id == recording.Id);
        Persist();
    }

    /// <summary>
    /// Erase a recording's audio file but keep its transcript in the index — a text
    /// snippet survives, its play button simply disappears.
    /// </summary>
    public void DeleteAudioOnly(Guid id)
    {
        StoredRecording? recording = Find(id);
        if (recording is null || !recording.HasAudio) { return; }
        // A file that can't be deleted now (e.g. locked) keeps its reference, so the next
        // retention pass tries again instead of orphaning it.
        if (!TryDeleteFile(FilePath(recording))) { return; }
        // Clearing FileName and FileSize is what makes HasAudio false, so the play button
        // disappears and TotalAudioBytes drops.
        recording.FileName = "";
        recording.FileSize = 0;
        Persist();
    }

    /// <summary>Delete every recording and all its audio (Settings "Delete all recordings").</summary>
    public void DeleteAll()
    {
        // The list is copied first so iteration does not depend on the live list.
        foreach (StoredRecording recording in _recordings.ToList())
        {
            if (recording.HasAudio) { TryDeleteFile(FilePath(recording)); }
        }
        _recordings.Clear();
        // Persisting an empty list writes an empty index instead of deleting the file.
        Persist();
    }

    /// <summary>
    /// Drop the audio file from every recording older than <paramref name="maxAge"/>,
    /// keeping its transcript. The "keep transcripts forever, delete audio files
    /// after N days" policy.
    /// </summary>
    public void ApplyAudioRetention(TimeSpan? maxAge)
    {
        // A null maxAge means audio is kept forever.
        if (maxAge is null) { return; }
        DateTimeOffset cutoff = DateTimeOffset.Now - maxAge.Value;
        // The matches are copied with ToList because DeleteAudioOnly changes the recordings while
        // the loop runs.
        foreach (StoredRecording recording in _recordings.Where(r => r.HasAudio && r.CreatedAt < cutoff).ToList())
        {
            // Each removal persists and raises Changed on its own, so N old recordings mean N
            // index writes.
            DeleteAudioOnly(recording.Id);
        }
    }

    // --- Stats / persistence internals ---

    /// <summary>Apply a change to one in-memory recording and persist; unknown ids are ignored.</summary>
    private void Mutate(Guid id, Action<StoredRecording> apply)
    {
        StoredRecording? recording = Find(id);
        // An unknown id is ignored with no write and no Changed event.
        if (recording is null) { return; }
        apply(recording);
        Persist();
    }

    private void Persist()
    {
        string dir = RequireUserDir();
        // The whole list is rewritten on every change, so the cost of one mutation grows with
        // history size.
        string json = JsonSerializer.Serialize(_recordings, JsonOptions);
        // Written beside the index and moved over it, so a crash mid-write never leaves a partial index.
        string indexPath = Path.Combine(dir, "index.json");
        File.WriteAllText(indexPath + ".tmp", json);
        File.Move(indexPath + ".tmp", indexPath, overwrite: true);
        // Changed fires only after the index write succeeds; if the write throws, listeners are
        // not told.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static List<StoredRecording> Load(string dir)
    {
        string indexPath = Path.Combine(dir, "index.json");
        // A user with no index yet starts with an empty history.
        if (!File.Exists(indexPath)) { return new List<StoredRecording>(); }

        try
        {
            string json = File.ReadAllText(indexPath);
            var loaded = JsonSerializer.Deserialize<List<StoredRecording>>(json, JsonOptions)
                ?? new List<StoredRecording>();

            // Clear the audio reference of recordings whose file no longer exists — but
            // only check when the entry claims one; a text-only row was never supposed to have a file.
            foreach (StoredRecording recording in loaded)
            {
                // Missing audio files are detected only at load time; the cleared references are
                // written back on the next Persist.
                if (recording.HasAudio && !File.Exists(Path.Combine(dir, recording.FileName)))
                {
                    recording.FileName = "";
                    recording.FileSize = 0;
                }
            }
            return loaded;
        }
        catch (JsonException)
        {
            // The unreadable index is copied aside first, so the next Persist does not destroy the
            // only copy of the history's metadata.
            File.Copy(indexPath, indexPath + ".unreadable", overwrite: true);
            return new List<StoredRecording>();
        }
    }

    /// <summary>
    /// Throws rather than silently falling back to a shared folder: every mutation
    /// and query requires an active user (<see cref="SwitchUser"/> after sign-in),
    /// and writing before that would put one user's recording into the wrong history.
    /// </summary>
    private string RequireUserDir() =>
        _userDir ?? throw new InvalidOperationException(
            "RecordingsStore has no active user — SwitchUser must be called after sign-in before recording.");

    private static string RecordingsRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CYREZA", "Recordings");

    private static string SanitizeForPath(string userId)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid character maps to exactly one '_', so the name keeps its length.
        return new string(userId.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static bool TryDeleteFile(string path)
    {
        // Only IOException is swallowed (and reported as false); other failures, such as access
        // denied, still propagate to the caller.
        try { if (File.Exists(path)) { File.Delete(path); } return true; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Reads a WAV's duration from its header. Falls back to null for formats
    /// this doesn't understand — only used when the caller didn't know the duration
    /// up front.
    /// </summary>
    private static TimeSpan? EstimateWavDuration(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);

            // Anything that is not a RIFF/WAVE file returns null here, so non-WAV imports get a
            // null duration.
            if (new string(reader.ReadChars(4)) != "RIFF") { return null; }
            // The RIFF size field is not needed to walk the chunks.
            _ = reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") { return null; }

            int channels = 0, sampleRate = 0, bitsPerSample = 0;
            long dataSize = 0;

            // Stops with fewer than 8 bytes left because each chunk header needs 4 bytes of id
            // plus a 4-byte size.
            while (stream.Position < stream.Length - 8)
            {
                string chunkId = new string(reader.ReadChars(4));
                int chunkSize = reader.ReadInt32();

                if (chunkId == "fmt ")
                {
                    _ = reader.ReadInt16(); // audio format
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    _ = reader.ReadInt32(); // byte rate
                    _ = reader.ReadInt16(); // block align
                    bitsPerSample = reader.ReadInt16();
                    // The fixed part of "fmt " read above is 16 bytes, so anything beyond that,
                    // such as an extension block, is skipped to reach the next chunk header.
                    int remaining = chunkSize - 16;
                    if (remaining > 0) { stream.Seek(remaining, SeekOrigin.Current); }
                }
                else if (chunkId == "data")
                {
                    // Only the declared size is used and the samples are never read, so the
                    // duration comes from the header alone.
                    dataSize = chunkSize;
                    break;
                }
                else
                {
                    stream.Seek(chunkSize, SeekOrigin.Current);
                }
            }

            // A file with no "fmt " chunk, no "data" chunk, or zero-valued fields yields null
            // rather than a zero or divide-by-zero duration.
            if (channels <= 0 || sampleRate <= 0 || bitsPerSample <= 0 || dataSize <= 0) { return null; }

            // Integer division of bitsPerSample means 16-bit stereo at 44100 Hz gives 44100 × 2 ×
            // 2 = 176400 bytes per second, so a 1764000-byte data chunk reads as 10 seconds.
            int bytesPerSecond = sampleRate * channels * (bitsPerSample / 8);
            return bytesPerSecond <= 0 ? null : TimeSpan.FromSeconds((double)dataSize / bytesPerSecond);
        }
        catch (IOException)
        {
            return null;
        }
    }

    // --- Analytics ---
    // Everything below is a pure LINQ-to-objects query over the in-memory recordings
    // list — no round trip, no network. WordCount simply splits on whitespace.

    /// <summary>Whitespace-delimited word count — the source of LifetimeWords.</summary>
    public static int WordCount(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// This sums every recording whatever its status; rows without audio count as 0.
    /// </summary>
    public long TotalAudioBytes => _recordings.Sum(r => r.FileSize);

    /// <summary>
    /// All-time totals across every recording in the store,
    /// succeeded ones with a transcript only.
    /// </summary>
    public TranscriptStats LifetimeStats
    {
        get
        {
            int words = 0;
            TimeSpan spoken = TimeSpan.Zero;
            foreach (StoredRecording recording in _recordings)
            {
                // Recordings that failed or are still awaiting never count toward words or time
                // spoken.
                if (recording.Status.Kind != RecordingStatusKind.Succeeded) { continue; }
                string? transcript = recording.Status.Transcript;
                if (string.IsNullOrEmpty(transcript)) { continue; }

                words += WordCount(transcript);
                // A recording with no known duration adds words but no time.
                spoken += recording.Duration ?? TimeSpan.Zero;
            }

            // The third value is a constant 40 passed to TranscriptStats, the same in
            // StatsInRange.
            return new TranscriptStats(words, spoken, 40d);
        }
    }

    /// <summary>
    /// The top foreground apps text has been delivered into all-time, ranked by
    /// words and keyed on ProcessName.
    /// </summary>
    public IReadOnlyList<(DeliveryDestination Destination, int Words)> LifetimeTopApps(int limit = 5)
    {
        var usage = new Dictionary<string, (DeliveryDestination Destination, int Words)>();
        foreach (StoredRecording recording in _recordings)
        {
            DeliveryDestination? destination = recording.DeliveredTo;
            if (destination is null) { continue; }
            if (recording.Status.Kind != RecordingStatusKind.Succeeded) { continue; }
            string? transcript = recording.Status.Transcript;
            if (string.IsNullOrEmpty(transcript)) { continue; }

            int words = WordCount(transcript);
            // The first destination seen for a process name is kept, and later ones with the same
            // name only add words.
            if (usage.TryGetValue(destination.ProcessName, out var existing))
            {
                usage[destination.ProcessName] = (existing.Destination, existing.Words + words);
            }
            else
            {
                usage[destination.ProcessName] = (destination, words);
            }
        }

        // Ties in word count keep the order in which the apps were first met.
        return usage.Values.OrderByDescending(v => v.Words).Take(limit).ToList();
    }

    /// <summary>Distinct-app count from DeliveryDestination.ProcessName — for the "apps" stat.</summary>
    public int DistinctDestinationAppCount =>
        _recordings
            .Where(r => r.DeliveredTo is not null)
            .Select(r => r.DeliveredTo!.ProcessName)
            .Distinct()
            .Count();

    /// <summary>
    /// Consecutive days ending today with at least one succeeded recording,
    /// computed from the index's date history.
    /// </summary>
    public int CurrentStreak
    {
        get
        {
            // Days come from local time, so a recording near midnight counts on the day the
            // machine shows.
            HashSet<DateOnly> days = _recordings
                .Where(r => r.Status.Kind == RecordingStatusKind.Succeeded)
                .Select(r => DateOnly.FromDateTime(r.CreatedAt.LocalDateTime))
                .ToHashSet();

            int streak = 0;
            DateOnly day = DateOnly.FromDateTime(DateTimeOffset.Now.LocalDateTime);
            // If today has no succeeded recording the streak is 0, even when yesterday had one.
            while (days.Contains(day))
            {
                streak++;
                day = day.AddDays(-1);
            }
            return streak;
        }
    }

    public int LongestStreak
    {
        get
        {
            List<DateOnly> days = _recordings
                .Where(r => r.Status.Kind == RecordingStatusKind.Succeeded)
                .Select(r => DateOnly.FromDateTime(r.CreatedAt.LocalDateTime))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            // With any day present, the longest run is at least 1.
            if (days.Count == 0) { return 0; }

            int longest = 1, run = 1;
            for (int i = 1; i < days.Count; i++)
            {
                // Distinct sorted days are consecutive exactly when each one is the day before
                // plus one.
                if (days[i] == days[i - 1].AddDays(1))
                {
                    run++;
                    longest = Math.Max(longest, run);
                }
                else
                {
                    run = 1;
                }
            }
            return longest;
        }
    }

    // --- Range queries (Stats page filters: last 7/30/90 days, month, all) ---

    /// <summary>
    /// Recordings whose date falls in [start, end] and that produced a usable
    /// transcript. Every range stat below builds on this one source list.
    /// </summary>
    private IEnumerable<StoredRecording> SucceededInRange(DateOnly start, DateOnly end) =>
        _recordings.Where(r =>
        {
            if (r.Status.Kind != RecordingStatusKind.Succeeded) { return false; }
            string? transcript = r.Status.Transcript;
            if (string.IsNullOrEmpty(transcript)) { return false; }
            DateOnly d = DateOnly.FromDateTime(r.CreatedAt.LocalDateTime);
            // Both ends are inclusive; a start later than end selects nothing.
            return d >= start && d <= end;
        });

    public TranscriptStats StatsInRange(DateOnly start, DateOnly end)
    {
        int words = 0;
        TimeSpan spoken = TimeSpan.Zero;
        foreach (StoredRecording recording in SucceededInRange(start, end))
        {
            // SucceededInRange already drops empty transcripts, so every row here contributes
            // words.
            words += WordCount(recording.Status.Transcript);
            spoken += recording.Duration ?? TimeSpan.Zero;
        }
        return new TranscriptStats(words, spoken, 40d);
    }

    /// <summary>
    /// One entry per calendar day in [start, end] — including days with zero —
    /// so charts always get one column per day regardless of how sparse
    /// the actual history is.
    /// </summary>
    public IReadOnlyList<DailyStats> DailyStatsInRange(DateOnly start, DateOnly end)
    {
        var byDay = new Dictionary<DateOnly, (int Words, TimeSpan Spoken)>();
        foreach (StoredRecording recording in SucceededInRange(start, end))
        {
            DateOnly day = DateOnly.FromDateTime(recording.CreatedAt.LocalDateTime);
            int words = WordCount(recording.Status.Transcript);
            TimeSpan spoken = recording.Duration ?? TimeSpan.Zero;
            byDay[day] = byDay.TryGetValue(day, out var existing)
                ? (existing.Words + words, existing.Spoken + spoken)
                : (words, spoken);
        }

        var days = new List<DailyStats>();
        // Gives end − start + 1 entries; for example, 1–7 March gives 7. A reversed range gives an
        // empty list.
        for (DateOnly d = start; d <= end; d = d.AddDays(1))
        {
            // Days without recordings appear as zero rather than being left out.
            var (words, spoken) = byDay.GetValueOrDefault(d, (0, TimeSpan.Zero));
            days.Add(new DailyStats(d, words, spoken));
        }
        return days;
    }

    /// <summary>
    /// 84 consecutive days (today inclusive, oldest first), as intensity levels
    /// 0–5 where 0 = no activity and 1–5 quantize a day's words against the
    /// 84-day peak — the GitHub-style heatmap's color scale.
    /// </summary>
    public IReadOnlyList<int> Heatmap84Days()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // -83 through today inclusive is exactly 84 days.
        IReadOnlyList<DailyStats> days = DailyStatsInRange(today.AddDays(-83), today);
        int peak = days.Count == 0 ? 0 : days.Max(d => d.Words);
        return days.Select(d =>
            d.Words == 0 || peak == 0
                ? 0
                : Math.Clamp((int)Math.Ceiling(d.Words / (double)peak * 5), 1, 5)).ToList();
    }

    /// <summary>
    /// 24 hourly bins (local time, index 0–23) of words transcribed within
    /// [start, end] — drives the Stats page's hour-of-day productivity heatmap.
    /// </summary>
    public IReadOnlyList<int> HourlyWordCounts(DateOnly start, DateOnly end)
    {
        var bins = new int[24];
        foreach (StoredRecording recording in SucceededInRange(start, end))
        {
            // LocalDateTime.Hour is always 0–23, so the index stays within the 24 bins.
            int hour = recording.CreatedAt.LocalDateTime.Hour;
            bins[hour] += WordCount(recording.Status.Transcript);
        }
        return bins;
    }

    /// <summary>Top destination apps delivered into within [start, end], by words.</summary>
    public IReadOnlyList<AppUsage> TopAppsInRange(DateOnly start, DateOnly end, int limit = 8)
    {
        var usage = new Dictionary<string, AppUsage>();
        foreach (StoredRecording recording in SucceededInRange(start, end))
        {
            DeliveryDestination? destination = recording.DeliveredTo;
            if (destination is null) { continue; }
            int words = WordCount(recording.Status.Transcript);
            // AppUsage is treated as a value, so the sum is stored back as a new copy.
            usage[destination.ProcessName] = usage.TryGetValue(destination.ProcessName, out AppUsage existing)
                ? existing with { Words = existing.Words + words }
                : new AppUsage(destination, words);
        }
        return usage.Values.OrderByDescending(v => v.Words).Take(limit).ToList();
    }

    /// <summary>Words per language tag within [start, end] — empty tags bucket as "??".</summary>
    public IReadOnlyList<LanguageUsage> LanguageBreakdown(DateOnly start, DateOnly end)
    {
        var byLanguage = new Dictionary<string, int>();
        foreach (StoredRecording recording in SucceededInRange(start, end))
        {
            // Tags are upper-cased, so "en" and "EN" fall into one bucket.
            string tag = string.IsNullOrEmpty(recording.Language) ? "??" : recording.Language.ToUpperInvariant();
            byLanguage[tag] = byLanguage.GetValueOrDefault(tag) + WordCount(recording.Status.Transcript);
        }
        return byLanguage.Select(kv => new LanguageUsage(kv.Key, kv.Value))
            .OrderByDescending(l => l.Words).ToList();
    }

    /// <summary>
    /// Words split by which tier produced the transcript —
    /// online, offline, or not recorded — taken from
    /// <see cref="StoredRecording.WasOnline"/>, plus recording counts per tier.
    /// </summary>
    public EngineSplit EngineSplitInRange(DateOnly start, DateOnly end)
    {
        int onlineWords = 0, offlineWords = 0, unknownWords = 0;
        int onlineCount = 0, offlineCount = 0, unknownCount = 0;
        foreach (StoredRecording recording in SucceededInRange(start, end))
        {
            int words = WordCount(recording.Status.Transcript);
            if (recording.WasOnline == true) { onlineWords += words; onlineCount++; }
            else if (recording.WasOnline == false) { offlineWords += words; offlineCount++; }
            else { unknownWords += words; unknownCount++; }   // null = tier not recorded
        }
        return new EngineSplit(onlineWords, offlineWords, unknownWords, onlineCount, offlineCount, unknownCount);
    }

    /// <summary>
    /// The Stats page's "best day" card: the local-calendar day with the most
    /// words transcribed in [start, end], the app text was delivered into most
    /// that day, and the start hour of that day's busiest 2-hour window.
    /// Null when there's no data.
    /// </summary>
    public BestDayInsight? BestDayInRange(DateOnly start, DateOnly end)
    {
        var bestDay = SucceededInRange(start, end)
            .GroupBy(r => DateOnly.FromDateTime(r.CreatedAt.LocalDateTime))
            .Select(g => new
            {
                Day = g.Key,
                Words = g.Sum(r => WordCount(r.Status.Transcript)),
                Recordings = g.ToList(),
            })
            .Where(g => g.Words > 0)
            .OrderByDescending(g => g.Words)
            .FirstOrDefault();

        if (bestDay is null) { return null; }

        DeliveryDestination? topApp = null;
        int topAppWords = 0;
        foreach (var group in bestDay.Recordings.Where(r => r.DeliveredTo is not null).GroupBy(r => r.DeliveredTo!.ProcessName))
        {
            int words = group.Sum(r => WordCount(r.Status.Transcript));
            // Strictly greater means the first app to reach the top word count is kept on a tie.
            if (words > topAppWords)
            {
                topAppWords = words;
                topApp = group.First().DeliveredTo;
            }
        }

        var hourly = new int[24];
        foreach (StoredRecording recording in bestDay.Recordings)
        {
            hourly[recording.CreatedAt.LocalDateTime.Hour] += WordCount(recording.Status.Transcript);
        }

        // Starting at −1 makes hour 0 win when all windows are zero.
        int busiestTwoHourWindowStart = 0, busiestTwoHourWindowWords = -1;
        // Stops at 22 so that h + 1 stays within the 24 bins; the last window is 22–23.
        for (int h = 0; h < 23; h++)
        {
            int window = hourly[h] + hourly[h + 1];
            if (window > busiestTwoHourWindowWords)
            {
                busiestTwoHourWindowWords = window;
                busiestTwoHourWindowStart = h;
            }
        }

        return new BestDayInsight(bestDay.Day, bestDay.Words, topApp, busiestTwoHourWindowStart);
    }
}
