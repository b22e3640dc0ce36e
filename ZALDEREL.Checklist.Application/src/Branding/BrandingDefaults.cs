using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.Application.Branding;

public static class BrandingDefaults
{
    public const string BrandId = "mirinor-default";
    public const long BrandVersion = 1;
    public const string ThemeId = "mirinor-dark";
    public const string DisplayName = "Чекнул";
    public const string Tagline = "Дела под контролем";
    public const string Accent = "#FFC000";
    public const string FullLogo = "builtin://mirinor/logo-full";
    public const string CompactLogo = "builtin://mirinor/logo-compact";
    public const string WindowIcon = "builtin://mirinor/window-icon";
    public const string TrayIcon = "builtin://mirinor/tray-icon";

    /// <summary>
    /// The timestamp defaults to the Unix epoch rather than default(DateTimeOffset), which the
    /// validator rejects. ShortDisplayName reuses DisplayName, and the optional background, hashes
    /// and second accent are left unset.
    /// </summary>
    public static BrandProfileContract CreateProfile(DateTimeOffset? updatedAtUtc = null) => new()
    {
        BrandId = BrandId,
        BrandVersion = BrandVersion,
        DisplayName = DisplayName,
        ShortDisplayName = DisplayName,
        Tagline = Tagline,
        DefaultThemeId = ThemeId,
        UpdatedAtUtc = updatedAtUtc ?? DateTimeOffset.UnixEpoch,
        Palette = new BrandPaletteOverrideContract { Accent = Accent },
        Assets = new BrandAssetSetContract
        {
            LogoAsset = FullLogo,
            CompactLogoAsset = CompactLogo,
            WindowIconAsset = WindowIcon,
            TrayIconAsset = TrayIcon,
        },
    };
}
