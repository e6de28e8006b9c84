using Microsoft.UI.Xaml;

namespace CYREZA.App.Design;

/// <summary>
/// App resources as they resolve under the theme a window's root forces (Settings → Theme).
/// Application.Current.Resources alone resolves theme brushes for the app's theme, which follows
/// the OS, so a Dark window on a Light OS would get light-theme text colours.
/// </summary>
public sealed class ThemeResources(Window window)
{
    private readonly ElementTheme _theme = (window.Content as FrameworkElement)?.RequestedTheme ?? ElementTheme.Default;

    public object this[string key]
    {
        get
        {
            ResourceDictionary app = Application.Current.Resources;
            // WinUI keys the dark theme dictionary "Default" (or "Dark") and the light one "Light".
            string[] themeKeys = _theme switch
            {
                ElementTheme.Dark => ["Dark", "Default"],
                ElementTheme.Light => ["Light"],
                _ => [],
            };
            foreach (ResourceDictionary dictionary in app.MergedDictionaries.Prepend(app))
            {
                foreach (string themeKey in themeKeys)
                {
                    if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out object? themed)
                        && themed is ResourceDictionary themedDictionary
                        && themedDictionary.TryGetValue(key, out object? value))
                    {
                        return value;
                    }
                }
            }
            // Theme-independent keys (the CYREZA palette, the font), and the System theme.
            return app[key];
        }
    }
}
