/*
 * Runs UpdateService against an in-process HTTP handler that serves a feed document and the
 * installer it links to. Each test sets the handler's public fields before creating the service,
 * to change the advertised version or hash. The Requests counter lets a test show that no HTTP
 * call was made. Settings live in a fresh folder per test, and a completed check records
 * lastUpdateCheckAt there.
 */
using System.Net;
using System.Security.Cryptography;
using CYREZA.Core.App;
using CYREZA.Core.Update;
using CYREZA.Platform.Windows;

namespace CYREZA.Tests;

public class UpdateServiceTests
{
    /// <summary>The static update feed and the installer it points at, served in-process.</summary>
    private sealed class FakeFeed : HttpMessageHandler
    {
        /// <summary>
        /// The default is high enough that the first test finds an update available.
        /// </summary>
        public string Version = "99.0.0";
        public byte[] Installer = "installer bytes"u8.ToArray();
        /// <summary>
        /// When this is null, the feed advertises the installer's real SHA-256; a test sets it to
        /// force a mismatch.
        /// </summary>
        public string? Sha256;
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Requests);
            // Convert.ToHexString gives 64 uppercase hex digits for a SHA-256 hash. Any URL other
            // than the feed or the installer gets a 404 with an empty body.
            var sha = Sha256 ?? Convert.ToHexString(SHA256.HashData(Installer));
            (HttpStatusCode status, HttpContent content) = request.RequestUri!.ToString() switch
            {
                "https://downloads.example/windows/latest.json" => (HttpStatusCode.OK, new StringContent($$"""
                    { "version": "{{Version}}", "release_notes": "Faster.",
                      "download": { "url": "https://downloads.example/windows/setup.exe", "sha256": "{{sha}}", "bytes": {{Installer.Length}} } }
                    """)),
                "https://downloads.example/windows/setup.exe" => (HttpStatusCode.OK, new ByteArrayContent(Installer)),
                _ => (HttpStatusCode.NotFound, (HttpContent)new StringContent("")),
            };
            return Task.FromResult(new HttpResponseMessage(status) { Content = content });
        }
    }

    private readonly FakeFeed _feed = new();
    private readonly JsonSettingsStore _settings = new(Path.Combine(TestPaths.NewFolder(), "settings.json"));

    /// <summary>
    /// Each call builds a new service over the same handler and settings, so any changes made to
    /// them beforehand take effect.
    /// </summary>
    private UpdateService NewService() => new(new HttpClient(_feed), _settings);

    [Fact]
    public async Task A_newer_feed_version_downloads_and_verifies_to_ready_to_install()
    {
        var updates = NewService();

        await updates.CheckForUpdatesAsync(userInitiated: false);
        Assert.Equal(UpdateState.Available, updates.State);
        Assert.Equal("Faster.", updates.Available!.ReleaseNotes);
        Assert.True(_settings.Contains("lastUpdateCheckAt"));

        await updates.DownloadAndVerifyAsync();

        Assert.Equal(UpdateState.ReadyToInstall, updates.State);
        Assert.Equal(_feed.Installer, File.ReadAllBytes(updates.InstallerPath!));
        // The installer's file name carries the feed version.
        Assert.EndsWith("cyreza-setup-99.0.0.exe", updates.InstallerPath);
    }

    [Theory]
    [InlineData("0.0.1")]
    [InlineData(null)]
    public async Task The_same_or_an_older_version_is_up_to_date(string? version)
    {
        // With null, the feed advertises the running app's own version with the "+build" part
        // removed, so "1.4.0+abc" becomes "1.4.0". An equal version is not newer, so the state
        // should be UpToDate.
        _feed.Version = version ?? AppVersion.Current.Split('+')[0];
        var updates = NewService();

        await updates.CheckForUpdatesAsync(userInitiated: true);

        Assert.Equal(UpdateState.UpToDate, updates.State);
    }

    [Fact]
    public async Task A_download_whose_hash_does_not_match_fails_and_leaves_no_file()
    {
        _feed.Version = "98.0.0";
        // This is a 64-digit hash that differs from the installer's real one, so verification must
        // fail.
        _feed.Sha256 = new string('0', 64);
        var updates = NewService();
        await updates.CheckForUpdatesAsync(userInitiated: true);

        await updates.DownloadAndVerifyAsync();

        Assert.Equal(UpdateState.Failed, updates.State);
        Assert.Null(updates.InstallerPath);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYREZA", "Updates");
        // Version 98.0.0 keeps this file name apart from the 99.0.0 download of the other test. No
        // file with that prefix may remain in the shared updates folder.
        Assert.Empty(Directory.GetFiles(dir, "cyreza-setup-98.0.0*"));
    }

    [Fact]
    public async Task The_automatic_check_does_nothing_when_turned_off()
    {
        _settings.Set("checkForUpdatesAutomatically", false);
        var updates = NewService();

        // With automatic checks turned off, a check the user did not start returns before any
        // request and does not record a check time.
        await updates.CheckForUpdatesAsync(userInitiated: false);

        Assert.Equal(UpdateState.Idle, updates.State);
        Assert.Equal(0, _feed.Requests);
        Assert.False(_settings.Contains("lastUpdateCheckAt"));
    }
}
