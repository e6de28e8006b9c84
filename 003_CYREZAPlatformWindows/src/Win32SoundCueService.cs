using CYREZA.Core.Notifications;
using CYREZA.Platform.Windows.Interop;

namespace CYREZA.Platform.Windows;

/// <summary>Start and stop cues from the Windows sound scheme, played asynchronously so the
/// recording is not held up.</summary>
public sealed class Win32SoundCueService : ISoundCueService
{
    // The rising device-connect and falling device-disconnect sounds; SND_NODEFAULT keeps silence
    // when the user's scheme has none, instead of the generic ding.
    public void PlayStart() => Play("DeviceConnect");

    public void PlayStop() => Play("DeviceDisconnect");

    private static void Play(string alias) =>
        NativeMethods.PlaySound(alias, 0, NativeMethods.SND_ALIAS | NativeMethods.SND_ASYNC | NativeMethods.SND_NODEFAULT);
}
