/*
 * Builds the application's merged resource dictionaries in a fixed order chosen by the current
 * product profile. The base dark theme and brand theme come first, then product-specific chrome
 * and password-reveal styles. An extra dark theme is added when organization branding is off, and
 * one brand resource set comes last. Later dictionaries win resource lookups, so this order
 * decides which values apply.
 */
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Branding;

public sealed class ProductResources : System.Windows.ResourceDictionary
{
    /// <summary>
    /// Produces a relative pack URI such as /AssemblyName;component/Themes/BrandTheme.xaml,
    /// resolving into this class's own assembly.
    /// </summary>
    public static Uri ResourceUri(string path) =>
        new("/" + typeof(ProductResources).Assembly.GetName().Name + ";component/" + path,
            UriKind.Relative);

    public ProductResources()
    {
        MergedDictionaries.Add(new System.Windows.ResourceDictionary
        {
            Source = ResourceUri("Themes/MirinorDark.xaml")
        });
        MergedDictionaries.Add(new System.Windows.ResourceDictionary
        {
            Source = ResourceUri("Themes/BrandTheme.xaml")
        });
        // Window chrome and password-reveal styles are merged only for the "mirinor" product.
        if (ProductProfiles.Current.Id == "mirinor")
        {
            MergedDictionaries.Add(new System.Windows.ResourceDictionary
            {
                Source = ResourceUri("Themes/MirinorWindowChrome.xaml")
            });
            MergedDictionaries.Add(new System.Windows.ResourceDictionary
            {
                Source = ResourceUri("Themes/MirinorPasswordReveal.xaml")
            });
        }
        if (!ProductProfiles.Current.AllowOrganizationBranding)
        {
            // Merged after BrandTheme.xaml so its resources take precedence.
            MergedDictionaries.Add(new System.Windows.ResourceDictionary
            {
                Source = ResourceUri("Themes/ZalderelDark.xaml")
            });
        }
        // Merged last so these resources take precedence over the themes.
        MergedDictionaries.Add(new System.Windows.ResourceDictionary
        {
            Source = ResourceUri(ProductProfiles.Current.AllowOrganizationBranding
                ? "Branding/BrandResources.xaml"
                : "Branding/ZalderelResources.xaml")
        });
    }
}
