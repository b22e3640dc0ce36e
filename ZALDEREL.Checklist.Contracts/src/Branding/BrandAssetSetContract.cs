/*
 * Immutable record of a brand's asset strings. The compiler makes callers set the four required
 * ones in an object initializer, while the background and Sha256 map may stay null.
 */
namespace ZALDEREL.Checklist.Contracts.Branding;

public sealed record BrandAssetSetContract
{
    public required string LogoAsset
    {
        get;
        init;
    }

    public required string CompactLogoAsset
    {
        get;
        init;
    }

    public required string WindowIconAsset
    {
        get;
        init;
    }

    public required string TrayIconAsset
    {
        get;
        init;
    }

    public string? BackgroundAsset
    {
        get;
        init;
    }

    public IReadOnlyDictionary<string, string>? Sha256
    {
        get;
        init;
    }
}
