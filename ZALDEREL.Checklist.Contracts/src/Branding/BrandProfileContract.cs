/*
 * Immutable brand profile joining identity and display text with a nested BrandAssetSetContract
 * and optional palette and support details; each required member must be given in the object
 * initializer.
 */
namespace ZALDEREL.Checklist.Contracts.Branding;

public sealed record BrandProfileContract
{
    public required string BrandId
    {
        get;
        init;
    }

    public required long BrandVersion
    {
        get;
        init;
    }

    public required string DisplayName
    {
        get;
        init;
    }

    public required string ShortDisplayName
    {
        get;
        init;
    }

    public required string Tagline
    {
        get;
        init;
    }

    public required string DefaultThemeId
    {
        get;
        init;
    }

    public required BrandAssetSetContract Assets
    {
        get;
        init;
    }

    public BrandPaletteOverrideContract? Palette
    {
        get;
        init;
    }

    public string? SupportDisplayName
    {
        get;
        init;
    }

    public string? SupportUrl
    {
        get;
        init;
    }

    public string? SupportEmail
    {
        get;
        init;
    }

    /// <summary>
    /// Not required, so an initializer that omits it leaves default(DateTimeOffset) rather than the
    /// current time.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc
    {
        get;
        init;
    }
}
