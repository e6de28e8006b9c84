/*
 * Builds the test harness: small in-process implementations of the Windows and cloud interfaces,
 * plus Dictation, which joins them with the program's own AccountService, RecordingsStore,
 * transcription engines, RefinementService and AppCoordinator. FakeCloud is the HttpMessageHandler
 * behind the one HttpClient used by the account service, the cloud engine and refinement, so every
 * HTTP call lands in its Requests list, and its public fields set each endpoint's answer. The
 * other classes record what they receive in public lists, flags or counters that the tests assert
 * on. TestPaths gives each test its own temp folder, writes silent WAV files and polls for
 * background work.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using CYREZA.Core.Account;
using CYREZA.Core.App;
using CYREZA.Core.Hotkeys;
using CYREZA.Core.Notifications;
using CYREZA.Core.Output;
using CYREZA.Core.Recording;
using CYREZA.Core.Transcription;
using CYREZA.Platform.Windows;

namespace CYREZA.Tests;

// In-test stand-ins for what Windows or the cloud provides. Everything else in these tests is the
// program's own classes, joined as App.ConfigureServices joins them.

internal static class TestPaths
{
    // LocalApplicationData (where UpdateService keeps installers) points into a temp folder, so
    // no test writes into the user's profile.
    [ModuleInitializer]
    internal static void RedirectLocalAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    /// <summary>
    /// Each call makes a new folder under the temp path named by a fresh GUID, so tests never share
    /// files.
    /// </summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cyreza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 16 kHz mono 16-bit PCM WAV of the given length, silent.</summary>
    public static string WriteWav(string dir, double seconds)
    {
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".wav");
        // 16,000 samples per second times 2 bytes per 16-bit sample; for 1.5 seconds that is
        // 24,000 samples and 48,000 data bytes.
        var dataBytes = (int)(16_000 * seconds) * 2;
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size counts everything after itself: 36 bytes of WAVE tag, fmt chunk and data
        // header, plus the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        // fmt chunk of 16 bytes, format 1 for PCM, one channel.
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Sample rate 16,000, byte rate 16,000 × 2 = 32,000, block align 2, 16 bits per sample.
        w.Write(16_000); w.Write(32_000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes); w.Write(new byte[dataBytes]);
        return path;
    }

    public static async Task WaitFor(Func<bool> condition)
    {
        // Polls every 25 ms up to 200 times, about five seconds, then asserts once more so a
        // timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}

/// <summary>The cloud API, answered in-process: the endpoints AccountService, the cloud engine
/// and the refinement service call. The profile is unpaid unless a test sets Paid.</summary>
internal sealed class FakeCloud : HttpMessageHandler
{
    /// <summary>
    /// Paid switches the plan in the details response between pro_monthly and free.
    /// </summary>
    public bool Paid;
    public HttpStatusCode DetailsStatus = HttpStatusCode.OK;
    public bool Unreachable;
    public HttpStatusCode ProcessStatus = HttpStatusCode.OK;
    public string[] Transcript = ["hello", "world"];
    public HttpStatusCode RefineStatus = HttpStatusCode.OK;
    public string Refined = "Hello, world.";
    /// <summary>
    /// Requests is locked on each use since HTTP calls may come from several tasks.
    /// </summary>
    public readonly List<string> Requests = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        // Each entry is method, host and path, so Count can match on the path's ending.
        lock (Requests) Requests.Add($"{request.Method} {request.RequestUri.Host}{path}");
        // The request is logged before this throw, so an unreachable attempt still shows in
        // Requests.
        if (Unreachable)
            throw new HttpRequestException("No route to host.");
        var plan = Paid ? """{ "identifier": "pro_monthly", "name": "Pro Monthly" }""" : """{ "identifier": "free", "name": "Free" }""";
        // Paths must match exactly; any other path gets 404. The note body turns each Transcript
        // element into a recording object with that text, so the default hello and world give two
        // items.
        var (status, body) = path switch
        {
            "/v1/user/get-my-details" => (DetailsStatus,
                $$"""{ "data": { "_id": "user-1", "name": "Ada", "email": "ada@example.com", "payment": { "plan": {{plan}} } } }"""),
            "/v2/auth/bridge-from-v1" => (HttpStatusCode.OK, "{}"),
            "/v2/note/process-note" => (ProcessStatus, """{ "d": { "noteId": "n1", "processInBackground": false } }"""),
            "/v2/note/n1" => (HttpStatusCode.OK,
                $$"""{ "d": { "transcriptStatus": "success", "recordings": [{{string.Join(",", Transcript.Select(t => $"{{\"text\":\"{t}\"}}"))}}] } }"""),
            "/v2/transcript/refine" => (RefineStatus, $$"""{ "d": { "transcript": "{{Refined}}" } }"""),
            _ => (HttpStatusCode.NotFound, "not found"),
        };
        // The body is attached whatever the status, so error responses still carry JSON.
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    public int Count(string endpoint)
    {
        // EndsWith lets tests count by a suffix such as /process-note without the version prefix.
        lock (Requests) return Requests.Count(r => r.EndsWith(endpoint));
    }
}

/// <summary>
/// Token and profile live in public fields that tests set and read directly; each delete sets its
/// field to null.
/// </summary>
internal sealed class FakeCredentials : ICredentialStore
{
    public string? Token;
    public string? Profile;
    public string? GetAuthToken() => Token;
    public void SetAuthToken(string token) => Token = token;
    public void DeleteAuthToken() => Token = null;
    public string? GetCachedProfile() => Profile;
    public void SetCachedProfile(string profileJson) => Profile = profileJson;
    public void DeleteCachedProfile() => Profile = null;
}

internal sealed class FakeBrowser : IOAuthLauncher
{
    public readonly List<string> Opened = new();
    /// <summary>
    /// Records each URL instead of starting a browser.
    /// </summary>
    public void OpenBrowser(string url) => Opened.Add(url);
}

/// <summary>The microphone: StopAsync hands back a fresh WAV file, as the WASAPI capture does.</summary>
internal sealed class FakeMic(string dir) : IAudioCaptureService
{
    /// <summary>
    /// Starts counts StartAsync calls; Cancelled records that Cancel was called.
    /// </summary>
    public int Starts;
    public bool Cancelled;
    public event EventHandler<float>? LevelChanged;
    /// <summary>
    /// Raises LevelChanged once with 0.5 so any level listener gets a value.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default) { Starts++; LevelChanged?.Invoke(this, 0.5f); return Task.CompletedTask; }
    /// <summary>
    /// Each stop writes a new 1.5 second WAV into the harness folder, the duration later seen on
    /// the stored recording.
    /// </summary>
    public Task<string> StopAsync() => Task.FromResult(TestPaths.WriteWav(dir, 1.5));
    public void Cancel() => Cancelled = true;
}

/// <summary>Clipboard and paste: records what was delivered and how.</summary>
internal sealed class FakeOutput : IOutputService
{
    public readonly List<(string Text, OutputMode Mode)> Delivered = new();
    /// <summary>
    /// PasteAtCursor reports Pasted and any other mode ClipboardOnly, so the clipboard fallback
    /// never occurs here.
    /// </summary>
    public Task<OutputDeliveryResult> DeliverAsync(string text, OutputMode mode, CancellationToken ct = default)
    {
        Delivered.Add((text, mode));
        return Task.FromResult(new OutputDeliveryResult(
            mode == OutputMode.PasteAtCursor ? OutputDeliveryKind.Pasted : OutputDeliveryKind.ClipboardOnly));
    }
    /// <summary>
    /// Direct copies are recorded as ClipboardOnly deliveries too.
    /// </summary>
    public void CopyToClipboard(string text) => Delivered.Add((text, OutputMode.ClipboardOnly));
}

/// <summary>
/// Tests can raise only toggle and cancel; registration methods do nothing and both Set methods
/// always accept.
/// </summary>
internal sealed class FakeHotkeys : IHotkeyManager
{
    public string DefaultComboDisplay => "Ctrl + Alt + Space";
    public void Register() { }
    public void Unregister() { }
    public void ArmCancelHotkey() { }
    public void DisarmCancelHotkey() { }
    public bool SetStartHotkey(uint modifiers, uint virtualKey) => true;
    public void ClearStartHotkey() { }
    public bool SetStopHotkey(uint modifiers, uint virtualKey) => true;
    public void ClearStopHotkey() { }
    public uint GetCurrentModifiers() => 0;
    public string FormatCombo(uint modifiers, uint virtualKey) => "";
    public event EventHandler? ToggleRequested;
    /// <summary>
    /// StartRequested and StopRequested are never raised; the empty delegate keeps them non-null.
    /// </summary>
    public event EventHandler StartRequested = delegate { };
    public event EventHandler StopRequested = delegate { };
    public event EventHandler? CancelRequested;
    public void PressToggle() => ToggleRequested?.Invoke(this, EventArgs.Empty);
    public void PressCancel() => CancelRequested?.Invoke(this, EventArgs.Empty);
}

internal sealed class FakeForeground : IDeliveryDestinationProvider
{
    /// <summary>
    /// Every delivery is attributed to the same app, which the tests read back from DeliveredTo.
    /// </summary>
    public DeliveryDestination SnapshotForegroundApp() => new("notepad", "Notepad");
}

/// <summary>
/// One object serves as both notification and sound cue service; errors get an error: prefix so
/// tests can tell them from info messages.
/// </summary>
internal sealed class FakeNotifications : INotificationService, ISoundCueService
{
    public readonly List<string> Messages = new();
    public void Info(string message) => Messages.Add(message);
    public void Error(string message) => Messages.Add("error: " + message);
    public void PlayStart() { }
    public void PlayStop() { }
}

/// <summary>Media Foundation's re-encode: the "prepared" file is a copy in the temp folder.</summary>
internal sealed class FakePreparer : IAudioPreparer
{
    public readonly List<string> Prepared = new();
    /// <summary>
    /// Both methods copy the source to a new temp file with the matching extension, so the caller's
    /// deletion of that file can be checked.
    /// </summary>
    public Task<string> PrepareCompactAsync(string sourcePath, CancellationToken ct = default) => Copy(sourcePath, ".m4a");
    public Task<string> PrepareWavAsync(string sourcePath, CancellationToken ct = default) => Copy(sourcePath, ".wav");
    private Task<string> Copy(string sourcePath, string extension)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.Copy(sourcePath, path);
        // Prepared keeps the path even after the file is deleted.
        Prepared.Add(path);
        return Task.FromResult(path);
    }
}

/// <summary>The dictation pipeline built from the program's own classes as App.ConfigureServices
/// joins them, with the stand-ins above for Windows and the cloud.</summary>
internal sealed class Dictation
{
    /// <summary>
    /// Dir holds the settings file, the Models folder and the Recordings root for this one
    /// instance.
    /// </summary>
    public readonly string Dir = TestPaths.NewFolder();
    public readonly FakeCloud Cloud = new();
    public readonly FakeCredentials Credentials = new();
    public readonly FakeBrowser Browser = new();
    public readonly FakeMic Mic;
    public readonly FakeOutput Output = new();
    public readonly FakeHotkeys Hotkeys = new();
    public readonly FakeNotifications Notifications = new();
    public readonly FakePreparer Preparer = new();
    public readonly JsonSettingsStore Settings;
    public readonly AccountService Account;
    public readonly RecordingsStore Store;
    public readonly AppCoordinator Coordinator;

    /// <param name="modelFile">Contents of a Whisper model file to put in place first, so the
    /// local engine finds one and downloads nothing.</param>
    public Dictation(string? modelFile = null)
    {
        // Mic is set here because it needs Dir.
        Mic = new FakeMic(Dir);
        var modelPath = Path.Combine(Dir, "Models", "ggml-base.bin");
        // Without modelFile no model file is created.
        if (modelFile is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(modelPath)!);
            File.WriteAllText(modelPath, modelFile);
        }
        // One HttpClient over FakeCloud serves the account, the cloud engine and refinement, so
        // all their calls share one request log.
        var http = new HttpClient(Cloud);
        Settings = new JsonSettingsStore(Path.Combine(Dir, "settings.json"));
        Account = new AccountService(Credentials, http, Browser);
        Store = new RecordingsStore(Path.Combine(Dir, "Recordings"));
        var local = new LocalTranscriptionEngine(new WhisperModelManager(modelPath));
        var router = new TranscriptionEngineRouter(new CloudTranscriptionEngine(http, Account), local, Settings);
        // Notifications is passed twice, as the notification service and as the sound cue service.
        Coordinator = new AppCoordinator(Mic, Preparer, router, Output, Hotkeys, Settings, Account,
            new RefinementService(http), Store, new FakeForeground(), Notifications, Notifications);
    }

    /// <summary>Signs in through the OAuth token path and switches the store to the user, as
    /// App.HandleAuthStateChanged does.</summary>
    public async Task SignInAsync(bool paid)
    {
        // Paid must be set before ApplyTokenAsync, because the plan comes from the details call it
        // makes.
        Cloud.Paid = paid;
        await Account.ApplyTokenAsync("token-1");
        // Recordings are kept per user, so the store is pointed at user-1's folder before anything
        // is recorded.
        Store.SwitchUser(Account.CurrentProfile?.Id);
    }

    /// <summary>
    /// Begin and end with no pause; the awaited end call runs the whole pipeline, so results can be
    /// checked right after.
    /// </summary>
    public async Task RecordAsync()
    {
        await Coordinator.BeginRecordingAsync();
        await Coordinator.EndRecordingAndProcessAsync();
    }
}
