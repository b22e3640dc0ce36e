using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.App.Branding;

public interface IBrandService
{
    BrandProfileContract CurrentBrand { get; }

    string CurrentThemeId { get; }

    /// <summary>
    /// Null while the tray uses a built-in icon.
    /// </summary>
    string? CurrentTrayIconPath { get; }

    event EventHandler? BrandChanged;

    Task InitializeAsync(CancellationToken cancellationToken = default);
}
