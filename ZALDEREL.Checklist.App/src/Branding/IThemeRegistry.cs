namespace ZALDEREL.Checklist.App.Branding;

public interface IThemeRegistry
{
    /// <summary>
    /// The theme with this id, or the product's default theme when the id is unknown.
    /// </summary>
    ThemeDescriptor Resolve(string? themeId);
}
