using CYREZA.Core.App;
using CYREZA.Core.Recording;

namespace CYREZA.Tests;

public class RulesTests
{
    [Fact]
    public void Transcript_diff_groups_word_runs_and_counts_edited_spans()
    {
        var segments = TranscriptDiff.Compute("um the quick brown fox", "The quick red fox jumps");

        Assert.Equal(new[]
        {
            new DiffSegment(DiffKind.Removed, "um the"),
            new DiffSegment(DiffKind.Added, "The"),
            new DiffSegment(DiffKind.Common, "quick"),
            new DiffSegment(DiffKind.Removed, "brown"),
            new DiffSegment(DiffKind.Added, "red"),
            new DiffSegment(DiffKind.Common, "fox"),
            new DiffSegment(DiffKind.Added, "jumps"),
        }, segments);
        // A removal straight followed by an addition is one edit.
        Assert.Equal(3, TranscriptDiff.CountEdits(segments));
        Assert.Empty(TranscriptDiff.Compute("", " "));
    }

    [Fact]
    public void Auto_stop_fires_once_after_two_seconds_quiet_relative_to_the_peak()
    {
        var monitor = new AutoStopMonitor();
        var fired = 0;
        monitor.SilenceDetected += (_, _) => fired++;
        var t0 = DateTimeOffset.UnixEpoch;
        DateTimeOffset At(double seconds) => t0.AddSeconds(seconds);

        monitor.Arm(t0);
        monitor.OnLevel(0.5f, At(0.1));   // speech: the peak becomes 0.5, the threshold 0.075
        monitor.OnLevel(0.1f, At(1.0));   // quieter but above 15 % of the peak: still speech
        monitor.OnLevel(0.05f, At(2.9));  // below the threshold, 1.9 s after the last speech
        Assert.Equal(0, fired);
        monitor.OnLevel(0.05f, At(3.0));
        monitor.OnLevel(0.0f, At(6.0));
        Assert.Equal(1, fired);

        // Armed again for the next recording, it fires again; disarmed, it stays quiet.
        monitor.Arm(At(10));
        monitor.OnLevel(0.0f, At(12));
        Assert.Equal(2, fired);
        monitor.Arm(At(20));
        monitor.Disarm();
        monitor.OnLevel(0.0f, At(30));
        Assert.Equal(2, fired);
    }

    [Theory]
    [InlineData("1.4.0", "1.3.9", true)]
    [InlineData("1.4.0-rc.1+abc", "1.4.0", false)]
    [InlineData("1.4.1-beta", "1.4.0", true)]
    [InlineData("2", "1.0", false)]
    [InlineData("1.0", "latest", false)]
    public void Only_a_strictly_higher_parseable_version_is_newer(string candidate, string baseline, bool newer)
    {
        Assert.Equal(newer, AppVersion.IsNewer(candidate, baseline));
    }
}
