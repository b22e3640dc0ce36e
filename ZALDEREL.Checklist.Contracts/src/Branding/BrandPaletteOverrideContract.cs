/*
 * Two optional init-only strings; either may be null, and no format check happens here.
 */
namespace ZALDEREL.Checklist.Contracts.Branding;

public sealed record BrandPaletteOverrideContract
{
    public string? Accent
    {
        get;
        init;
    }

    public string? SecondaryAccent
    {
        get;
        init;
    }
}
