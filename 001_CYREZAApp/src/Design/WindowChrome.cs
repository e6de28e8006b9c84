using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinUIEx;

namespace CYREZA.App.Design;

/// <summary>
/// Standard chrome applied to every app window.
/// </summary>
public static class WindowChrome
{
    /// <summary>
    /// Paints the native title bar in the CYREZA palette, applies the Mica system
    /// backdrop (shared by every CYREZA window), and optionally designates a
    /// FrameworkElement as the custom title-bar drag/interactive region.
    /// </summary>
    public static void ApplyStandardChrome(this Window window, FrameworkElement? titleBarElement = null)
    {
        // Must come before SetTitleBar; without extending content, the supplied element would not
        // act as the drag region.
        window.ExtendsContentIntoTitleBar = true;

        if (titleBarElement is not null)
            window.SetTitleBar(titleBarElement);

        // Pull the active palette from App.xaml resources.
        // Caption button backgrounds stay transparent so they sit on the custom title bar.
        var res = Application.Current.Resources;
        // The hard casts require these resources to be SolidColorBrush; any other brush type
        // throws InvalidCastException.
        var ink     = ((SolidColorBrush)res["CYREZAInkBrush"]).Color;
        var cream2  = ((SolidColorBrush)res["CYREZACream2Brush"]).Color;
        var cream3  = ((SolidColorBrush)res["CYREZACream3Brush"]).Color;

        // Caption buttons are drawn by the system, so they take Color values rather than brushes
        // and are set on the AppWindow title bar.
        var titleBar = window.GetAppWindow().TitleBar;
        // Transparent backgrounds let the custom title bar and backdrop show behind the caption
        // buttons in both active and inactive states.
        titleBar.ButtonBackgroundColor            = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor    = Colors.Transparent;
        titleBar.ButtonForegroundColor            = ink;
        // Inactive windows dim their caption glyphs to cream-3 instead of ink.
        titleBar.ButtonInactiveForegroundColor    = cream3;
        titleBar.ButtonHoverBackgroundColor       = cream2;
        titleBar.ButtonHoverForegroundColor       = ink;
        titleBar.ButtonPressedBackgroundColor     = cream3;
        titleBar.ButtonPressedForegroundColor     = ink;

        // Base Mica backdrop, shared by every CYREZA window.
        window.SystemBackdrop = new MicaBackdrop { Kind = MicaKind.Base };
    }

    /// <summary>
    /// The display scale of the window's monitor (1.0 at 96 DPI, 1.5 at 144), known from the
    /// window's creation on, where XamlRoot.RasterizationScale is not until its content loads.
    /// </summary>
    public static double DisplayScale(this Window window) =>
        GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)) / 96.0;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
