using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Branding;

/// <summary>
/// The themes this build ships, each a resource dictionary of the App assembly.
/// </summary>
public sealed class ThemeRegistry : IThemeRegistry
{
    private readonly IReadOnlyList<ThemeDescriptor> _themes =
    [
        new("mirinor-dark", ProductResources.ResourceUri("Themes/MirinorDark.xaml")),
        new("zalderel-dark", ProductResources.ResourceUri("Themes/ZalderelDark.xaml"))
    ];

    public ThemeDescriptor Resolve(string? themeId) =>
        _themes.FirstOrDefault(theme => theme.ThemeId == themeId)
        ?? _themes.FirstOrDefault(theme => theme.ThemeId == ProductProfiles.Current.DefaultThemeId)
        ?? _themes[0];
}
