using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CYREZA.App.Design;

/// <summary>
/// Overrides the per-control Button color family in code-behind. Lets a single
/// row of buttons carry different roles (e.g. pale-red Danger next to neutral
/// toolbar buttons) without dragging a custom control template through the project.
///
/// Implementation: WinUI's Button style reads colors via {ThemeResource Button*},
/// which walks the visual tree looking for the key. Setting a local resource on
/// the button shadows the app-level definition for that subtree only. No template,
/// no style override, no InitializeComponent dance.
/// </summary>
public static class ButtonPalette
{
    /// <summary>
    /// Override all nine color roles on a single button. Use when the role can't
    /// be expressed by the toolbar/danger/transparent/toggle presets below.
    /// </summary>
    public static void SetPalette(
        this Button button,
        Brush background,
        Brush backgroundHover,
        Brush backgroundPressed,
        Brush foreground,
        Brush foregroundHover,
        Brush border,
        Brush? borderHover = null)
    {
        // Default the hover border to the same brush as the resting border so the
        // control doesn't accidentally swap the border color on hover unless the
        // caller asks for a distinct hover border.
        var borderHoverBrush = borderHover ?? border;

        // These keys shadow the app-level Button theme resources for this button's subtree only,
        // so sibling buttons keep the default look.
        button.Resources["ButtonBackground"] = background;
        button.Resources["ButtonBackgroundPointerOver"] = backgroundHover;
        button.Resources["ButtonBackgroundPressed"] = backgroundPressed;

        // Pressed foreground reuses the hover brush, so a press never changes text colour relative
        // to hover.
        button.Resources["ButtonForeground"] = foreground;
        button.Resources["ButtonForegroundPointerOver"] = foregroundHover;
        button.Resources["ButtonForegroundPressed"] = foregroundHover;

        // Pressed border likewise reuses the hover border; with no borderHover given, all three
        // border states are the same brush.
        button.Resources["ButtonBorderBrush"] = border;
        button.Resources["ButtonBorderBrushPointerOver"] = borderHoverBrush;
        button.Resources["ButtonBorderBrushPressed"] = borderHoverBrush;
    }

    /// <summary>
    /// Standard toolbar button: cream bg with a cream-2 border and ink foreground,
    /// cream-2 bg on hover, cream-3 bg when pressed. The border deepens to
    /// cream-3 on hover and press.
    /// </summary>
    public static void ApplyToolbarPalette(this Button button)
    {
        // Brushes are read from Application.Current.Resources at call time, so a missing key
        // throws here rather than falling back.
        var res = Application.Current.Resources;
        button.SetPalette(
            background:       (Brush)res["CYREZACreamBrush"],
            backgroundHover:  (Brush)res["CYREZACream2Brush"],
            backgroundPressed:(Brush)res["CYREZACream3Brush"],
            foreground:       (Brush)res["CYREZAInkBrush"],
            foregroundHover:  (Brush)res["CYREZAInkBrush"],
            border:           (Brush)res["CYREZACream2Brush"],
            borderHover:      (Brush)res["CYREZACream3Brush"]);
    }

    /// <summary>
    /// Destructive-action button: very pale red bg (#FCF1F1), saturated red
    /// fg, light red border. Communicates "this does something consequential"
    /// without leaving the editorial accent palette. Hover and pressed share a
    /// slightly deeper pale red bg.
    /// </summary>
    public static void ApplyDangerPalette(this Button button)
    {
        // The three pale reds are fixed literals, not app resources, so a palette change in
        // App.xaml does not reach them.
        var res = Application.Current.Resources;
        var pale = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFC, 0xF1, 0xF1));
        var paleHover = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF8, 0xE0, 0xE0));
        var red = (Brush)res["CYREZARedBrush"];
        // This brush is only passed as the resting border, and SetPalette copies it to hover and
        // pressed borders, so the border never changes on interaction.
        var border = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF4, 0xC9, 0xC9));

        // Hover and pressed share paleHover, so pressing gives no extra visual step beyond hover.
        button.SetPalette(
            background:       pale,
            backgroundHover:  paleHover,
            backgroundPressed:paleHover,
            foreground:       red,
            foregroundHover:  red,
            border:           border);
    }

    /// <summary>
    /// Icon button on the titlebar: transparent bg and border so it sits on the
    /// titlebar instead of as a framed toolbar chip, soft ink icon, cream-2 bg
    /// and full ink icon on hover/press.
    /// </summary>
    public static void ApplyTransparentIconPalette(this Button button)
    {
        var res = Application.Current.Resources;
        // One transparent brush serves background and border; the border stays transparent in
        // every state because borderHover is omitted.
        var transparent = new SolidColorBrush(Colors.Transparent);
        button.SetPalette(
            background:       transparent,
            backgroundHover:  (Brush)res["CYREZACream2Brush"],
            backgroundPressed:(Brush)res["CYREZACream2Brush"],
            foreground:       (Brush)res["CYREZAInkSoftBrush"],
            foregroundHover:  (Brush)res["CYREZAInkBrush"],
            border:           transparent);
    }

    /// <summary>
    /// Button with a binary active/inactive state. Active reads as filled ink
    /// with white text; inactive uses the caller's background and optional border
    /// with soft ink text. Hover/press both stay on the chosen side.
    /// </summary>
    public static void ApplyTogglePalette(this Button button, bool active, Brush inactiveBackground, Brush? inactiveBorder = null)
    {
        var res = Application.Current.Resources;
        var ink = (Brush)res["CYREZAInkBrush"];
        var white = new SolidColorBrush(Colors.White);
        var transparent = new SolidColorBrush(Colors.Transparent);
        // With no inactiveBorder the inactive border is transparent rather than inheriting the
        // theme border.
        var borderBrush = inactiveBorder ?? transparent;

        // Both branches set all states to one background, so hover and press change only the
        // foreground; call again after the state flips to repaint.
        if (active)
        {
            button.SetPalette(
                background:       ink,
                backgroundHover:  ink,
                backgroundPressed:ink,
                foreground:       white,
                foregroundHover:  white,
                border:           transparent);
        }
        else
        {
            button.SetPalette(
                background:       inactiveBackground,
                backgroundHover:  inactiveBackground,
                backgroundPressed:inactiveBackground,
                foreground:       (Brush)res["CYREZAInkSoftBrush"],
                foregroundHover:  ink,
                border:           borderBrush);
        }
    }
}
