namespace ZALDEREL.Checklist.App.Branding;

public interface IThemeService
{
    string CurrentThemeId { get; }

    /// <summary>
    /// An unknown theme id falls back to the product's default theme; a null or invalid accent
    /// keeps the theme's own.
    /// </summary>
    void Apply(string themeId, string? accent);
}
