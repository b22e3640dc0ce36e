/*
 * Picks the starting brand profile for a product.
 */
using ZALDEREL.Checklist.Contracts.Branding;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Application.Branding;

public static class ProductBrandingDefaults
{
    public static BrandProfileContract Create(ProductProfile? product = null)
    {
        // If no product is passed, the current product profile is used.
        product ??= ProductProfiles.Current;
        // When organisation branding is allowed, the generic profile from BrandingDefaults is
        // returned.
        if (product.AllowOrganizationBranding)
            return BrandingDefaults.CreateProfile();

        // Otherwise a fixed profile is built that takes its id, name and theme from the product.
        // The logo pair and the icon pair each share one built-in asset.
        return new BrandProfileContract
        {
            BrandId = product.DefaultBrandId,
            BrandVersion = 1,
            DisplayName = product.Name,
            ShortDisplayName = "ZALDEREL",
            Tagline = "Соединяем людей с музыкой!",
            DefaultThemeId = product.DefaultThemeId,
            UpdatedAtUtc = DateTimeOffset.UnixEpoch,
            Palette = new BrandPaletteOverrideContract { Accent = "#FDBA4F" },
            Assets = new BrandAssetSetContract
            {
                LogoAsset = "builtin://zalderel/logo",
                CompactLogoAsset = "builtin://zalderel/logo",
                WindowIconAsset = "builtin://zalderel/mark",
                TrayIconAsset = "builtin://zalderel/mark",
            },
        };
    }
}
