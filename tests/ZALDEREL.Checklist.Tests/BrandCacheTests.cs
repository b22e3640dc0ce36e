using System.Security.Cryptography;
using ZALDEREL.Checklist.Application.Branding;
using ZALDEREL.Checklist.Contracts.Branding;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The versioned brand cache in a temp folder, as the brand service stages and reloads it.
/// </summary>
public sealed class BrandCacheTests : IDisposable
{
    private static readonly Guid Organization = Guid.Parse("6f0c2f5e-52a4-4a53-9d3e-0d5b6b1f6a11");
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
        var reopened = new VersionedBrandCacheStore(_folder);
        var last = await reopened.LoadLastActiveAsync();
        Assert.Equal(profile, last?.Profile);
        Assert.Equal(activated.RootPath, last?.RootPath);
        Assert.Null(await reopened.LoadForOrganizationAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task AssetWithAWrongHashIsRefusedAndTheActiveBrandStays()
    {
        var store = new VersionedBrandCacheStore(_folder);
        await store.StageAndActivateAsync(Organization, BrandingDefaults.CreateProfile(), new Dictionary<string, ReadOnlyMemory<byte>>());
        var logo = Png(64, 32);
        var assets = new Dictionary<string, ReadOnlyMemory<byte>> { ["assets/logo.png"] = logo };

        var refused = await store.StageAndActivateAsync(Organization, WithLogo(new string('0', 64)), assets);

        Assert.Null(refused.Activated);
        Assert.Equal(BrandingDefaults.BrandId, (await store.LoadForOrganizationAsync(Organization))?.Profile.BrandId);

        var accepted = await store.StageAndActivateAsync(Organization, WithLogo(Convert.ToHexString(SHA256.HashData(logo))), assets);
        Assert.True(File.Exists(Path.Combine(accepted.Activated!.RootPath, "assets", "logo.png")));
        Assert.Equal("store-brand", (await store.LoadLastActiveAsync())?.Profile.BrandId);
    }

    private static BrandProfileContract WithLogo(string sha256)
    {
        var profile = BrandingDefaults.CreateProfile();
        return profile with
        {
            BrandId = "store-brand",
            BrandVersion = 2,
            Assets = profile.Assets with
            {
                LogoAsset = "assets/logo.png",
                Sha256 = new Dictionary<string, string> { ["assets/logo.png"] = sha256 }
            }
        };
    }

    /// <summary>
    /// The PNG signature and an IHDR header: all the validator reads.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), height);
        return bytes;
    }
}
