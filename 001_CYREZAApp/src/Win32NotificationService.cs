using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using CYREZA.Core.Notifications;

namespace CYREZA.App;

/// <summary>
/// Shows status as Windows notifications through the Windows App SDK's app notifications, so a
/// result is seen while the app sits in the tray.
/// </summary>
public sealed class Win32NotificationService : INotificationService
{
    private readonly bool _registered;

    public Win32NotificationService()
    {
        try
        {
            // Registered once per process (DI keeps one instance); an unpackaged app registers
            // its exe as the notification sender here.
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch (Exception)
        {
            // Notifications are feedback only; without them dictation still works.
        }
    }

    public void Info(string message) => Show("Speech to Note", message);

    public void Error(string message) => Show("Speech to Note couldn't finish", message);

    private void Show(string title, string message)
    {
        if (!_registered) return;
        try
        {
            AppNotificationManager.Default.Show(
                new AppNotificationBuilder().AddText(title).AddText(message).BuildNotification());
        }
        catch (Exception)
        {
            // A notification that can't be shown (for example, turned off) is dropped.
        }
    }
}
