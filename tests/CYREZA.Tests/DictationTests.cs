using CYREZA.Core.App;
using CYREZA.Core.Output;
using CYREZA.Core.Recording;

namespace CYREZA.Tests;

public class DictationTests
{
    [Fact]
    public async Task Hotkey_dictation_transcribes_refines_pastes_and_stores_the_recording()
    {
        var d = new Dictation();
        await d.SignInAsync(paid: true);

        d.Hotkeys.PressToggle();
        await TestPaths.WaitFor(() => d.Coordinator.Phase.Kind == AppPhaseKind.Recording);
        d.Hotkeys.PressToggle();
        await TestPaths.WaitFor(() => d.Coordinator.Phase.Kind == AppPhaseKind.Done);

        Assert.Equal(("Hello, world.", OutputMode.PasteAtCursor), Assert.Single(d.Output.Delivered));
        Assert.Equal("Hey, transcribed", d.Coordinator.Phase.Message);
        var rec = Assert.Single(d.Store.Recordings);
        Assert.Equal(RecordingStatusKind.Succeeded, rec.Status.Kind);
        Assert.Equal("Hello, world.", rec.Status.Transcript);
        Assert.Equal("hello world", rec.RawTranscript);
        Assert.True(rec.WasRefined);
        Assert.True(rec.WasOnline);
        Assert.Equal("en", rec.Language);
        Assert.Equal("Notepad", rec.DeliveredTo.AppName);
        Assert.Equal(TimeSpan.FromSeconds(1.5), rec.Duration);
        Assert.True(File.Exists(d.Store.FilePath(rec)));
        Assert.Equal(1, d.Coordinator.HotkeyPressCount);
    }
}
