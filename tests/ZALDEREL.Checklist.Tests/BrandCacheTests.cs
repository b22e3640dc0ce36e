/*
 * Runs the versioned brand cache store against a temporary folder to show that an activated
 * profile survives reopening the store.
 */
using ZALDEREL.Checklist.Application.Branding;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The versioned brand cache in a temp folder, as the brand service stages and reloads it.
/// </summary>
public sealed class BrandCacheTests : IDisposable
{
    private static readonly Guid Organization = Guid.Parse("6f0c2f5e-52a4-4a53-9d3e-0d5b6b1f6a11");
    /// <summary>
    /// Each test instance gets its own folder, which Dispose deletes with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("brand-cache-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task BuiltInProfileIsActivatedAndReloadedAsLastActive()
    {
        var profile = BrandingDefaults.CreateProfile();

        var activated = (await new VersionedBrandCacheStore(_folder).StageAndActivateAsync(
            Organization, profile, new Dictionary<string, ReadOnlyMemory<byte>>())).Activated;

        Assert.NotNull(activated);
        Assert.True(File.Exists(Path.Combine(activated.RootPath, "profile.json")));
        // A second store on the same folder must find the last active profile, so that profile is
        // read back from disk and not held in the first instance.
        var reopened = new VersionedBrandCacheStore(_folder);
        var last = await reopened.LoadLastActiveAsync();
        Assert.Equal(profile, last?.Profile);
        Assert.Equal(activated.RootPath, last?.RootPath);
        Assert.Null(await reopened.LoadForOrganizationAsync(Guid.NewGuid()));
    }
}
