using System.Windows;
using System.Windows.Media;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Branding;

/// <summary>
/// Makes sure the theme's dictionary is merged into the application resources and writes the brand
/// accent to "AccentColor" and "AccentBrush". Without a WPF application only the theme id changes.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private readonly IThemeRegistry _registry;

    public ThemeService(IThemeRegistry registry)
    {
        _registry = registry;
        CurrentThemeId = registry.Resolve(ProductProfiles.Current.DefaultThemeId).ThemeId;
    }

    public string CurrentThemeId { get; private set; }

    public void Apply(string themeId, string? accent)
    {
        var theme = _registry.Resolve(themeId);
        CurrentThemeId = theme.ThemeId;
        if (System.Windows.Application.Current is not { } application)
            return;

        // ProductResources already merges the product's themes; only a theme it lacks is added.
        if (!Contains(application.Resources, theme.ResourceUri))
            application.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = theme.ResourceUri });

        if (TryParseColor(accent, out var color))
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            application.Resources["AccentColor"] = color;
            application.Resources["AccentBrush"] = brush;
        }
    }

    private static bool Contains(ResourceDictionary dictionary, Uri source) =>
        dictionary.MergedDictionaries.Any(merged => merged.Source == source || Contains(merged, source));

    private static bool TryParseColor(string? text, out Color color)
    {
        color = default;
        try
        {
            if (string.IsNullOrWhiteSpace(text) || ColorConverter.ConvertFromString(text) is not Color parsed)
                return false;
            color = parsed;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
