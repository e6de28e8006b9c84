using CYREZA.Platform.Windows.Interop;

namespace CYREZA.Platform.Windows;

/// <summary>Registers the process with Windows' Restart Manager, so that when the update
/// installer (run with /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS) closes the app, it is started
/// again afterwards.</summary>
public static class ApplicationRestartRegistrar
{
    public static void EnsureRegistered()
    {
        try
        {
            // Restart only after an update: not after a crash or hang, and not after a reboot,
            // where launch at login already starts the app.
            NativeMethods.RegisterApplicationRestart(null,
                NativeMethods.RESTART_NO_CRASH | NativeMethods.RESTART_NO_HANG | NativeMethods.RESTART_NO_REBOOT);
        }
        catch
        {
            // Background housekeeping -- never crash startup.
        }
    }
}
