namespace CYREZA.Core.Settings;

/// <summary>
/// Toggles auto-start at OS sign-in.
/// </summary>
public interface ILaunchAtLoginService
{
    /// <summary>
    /// Reflects the OS registration at the time it is read.
    /// </summary>
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}
