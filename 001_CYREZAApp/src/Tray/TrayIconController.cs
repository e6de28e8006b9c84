/*
 * Puts the app's notification-area icon in place with a context menu whose items each invoke one
 * of the callbacks passed to the constructor. Install must run first: SetUpdateAvailable and
 * SetVisible do nothing until it has created the update item and the icon, and after Dispose
 * releases the icon SetVisible is ignored again.
 */
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace CYREZA.App.Tray;

public sealed class TrayIconController : IDisposable
{
    private readonly Action _onOpenSettings;
    private readonly Action _onOpenTranscripts;
    private readonly Action _onOpenOnboarding;
    private readonly Action _onQuit;
    private readonly Action _onUpdateAvailableClicked;

    private TaskbarIcon? _tray;
    private MenuFlyoutItem? _updateItem;

    public TrayIconController(
        Action onOpenSettings,
        Action onOpenTranscripts,
        Action onOpenOnboarding,
        Action onQuit,
        Action onUpdateAvailableClicked)
    {
        _onOpenSettings = onOpenSettings;
        _onOpenTranscripts = onOpenTranscripts;
        _onOpenOnboarding = onOpenOnboarding;
        _onQuit = onQuit;
        _onUpdateAvailableClicked = onUpdateAvailableClicked;
    }

    public void Install()
    {
        var menu = new MenuFlyout();
        // The update entry starts hidden and is kept in a field so SetUpdateAvailable can retitle
        // and show it later.
        _updateItem = new MenuFlyoutItem
        {
            Text = "Update available…",
            Command = new RelayCommand(_onUpdateAvailableClicked),
            Visibility = Visibility.Collapsed,
        };
        menu.Items.Add(_updateItem);
        menu.Items.Add(new MenuFlyoutItem { Text = "Settings", Command = new RelayCommand(_onOpenSettings) });
        menu.Items.Add(new MenuFlyoutItem { Text = "Transcripts", Command = new RelayCommand(_onOpenTranscripts) });
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(new MenuFlyoutItem { Text = "Re-run Onboarding…", Command = new RelayCommand(_onOpenOnboarding) });
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(new MenuFlyoutItem { Text = "Quit Speech to Note", Command = new RelayCommand(_onQuit) });

        _tray = new TaskbarIcon
        {
            ToolTipText = "Speech to Note",
            IconSource = new BitmapImage(new Uri("ms-appx:///Assets/tray.ico")),
            ContextFlyout = menu,
        };
        // Forces creation because the icon is built in code rather than placed in any window's
        // markup.
        _tray.ForceCreate(true);
    }

    public void SetUpdateAvailable(bool available, string? version = null)
    {
        if (_updateItem is null) return;
        // Example: version "2.1" gives "Update available: 2.1…", and no version gives the plain
        // label; the text changes even when the item is being hidden.
        _updateItem.Text = version is null ? "Update available…" : $"Update available: {version}…";
        _updateItem.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetVisible(bool visible)
    {
        if (_tray is null) return;
        _tray.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Dispose()
    {
        _tray?.Dispose();
        _tray = null;
    }
}
