using System.Reflection;
using System.Text.Json;

namespace ZALDEREL.Checklist.Domain;

public static class ProductProfiles
{
    public static IReadOnlyList<ProductProfile> All { get; } = Load();

    /// <summary>
    /// Throws unless exactly one loaded profile has this id.
    /// </summary>
    public static ProductProfile Zalderel => All.Single(p => p.Id == "zalderel-checklist");

    public static ProductProfile Mirinor => All.Single(p => p.Id == "mirinor");

    /// <summary>
    /// Declared after All so the manifest is loaded first. Reads ClientProductProfile assembly
    /// metadata, defaulting to "Zalderel", and throws unless exactly one BuildName matches.
    /// </summary>
    public static ProductProfile Current { get; } = All.Single(p =>
        p.BuildName == (typeof(ProductProfiles).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(a => a.Key == "ClientProductProfile")?.Value ?? "Zalderel"));

    private static IReadOnlyList<ProductProfile> Load()
    {
        using var stream = typeof(ProductProfiles).Assembly.GetManifestResourceStream("ProductProfiles.json")
                           ?? throw new InvalidOperationException("Product profile manifest is missing.");
        return Array.AsReadOnly(JsonSerializer.Deserialize<ProductProfile[]>(stream)!);
    }
}
