using NAudio.CoreAudioApi;
using CYREZA.Core.Recording;

namespace CYREZA.Platform.Windows;

/// <summary>Lists active capture endpoints via Core Audio device enumeration.</summary>
public sealed class WasapiMicrophoneCatalog : IMicrophoneCatalog
{
    public IReadOnlyList<MicrophoneDevice> GetAvailableMicrophones()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        try
        {
            // Uses the same Communications role as capture, so the marked default is the one
            // recording falls back to.
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            defaultId = defaultDevice.ID;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // No default capture device (no microphone at all) — no entry is marked default.
        }

        var devices = new List<MicrophoneDevice>();
        try
        {
            foreach (var item in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // Each MMDevice wraps a COM object, so it is released as soon as its properties
                // are copied.
                using (item)
                {
                    // A device can vanish between enumeration and property access (USB unplugged).
                    try
                    {
                        devices.Add(new MicrophoneDevice(item.ID, item.FriendlyName, item.ID == defaultId));
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // Device went away mid-walk — skip it, the rest of the list still renders.
                    }
                }
            }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Enumeration failed — return what was collected so far.
        }
        return devices;
    }
}
