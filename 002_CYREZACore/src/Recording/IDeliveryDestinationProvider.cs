namespace CYREZA.Core.Recording;

/// <summary>
/// Source of the active window at the moment of snapshot.
/// </summary>
public interface IDeliveryDestinationProvider
{
    /// <summary>
    /// Taken before output so paste goes to the app that was focused, not to this one.
    /// </summary>
    DeliveryDestination SnapshotForegroundApp();
}
