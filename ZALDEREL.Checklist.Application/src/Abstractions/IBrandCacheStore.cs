using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface IBrandCacheStore
{
    Task<CachedBrandProfile?> LoadLastActiveAsync(CancellationToken cancellationToken = default);

    Task<CachedBrandProfile?> LoadForOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default);

    Task<BrandCacheStageResult> StageAndActivateAsync(
        Guid organizationId,
        BrandProfileContract profile,
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> assets,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Activated is null when the profile or one of its assets was refused; the active brand stays.
/// </summary>
public sealed record BrandCacheStageResult(CachedBrandProfile? Activated);
