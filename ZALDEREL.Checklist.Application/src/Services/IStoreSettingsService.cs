/*
 * Contract to read and replace store settings, with both calls asynchronous and cancellable.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public interface IStoreSettingsService
{
    Task<StoreSettings> GetAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(
        StoreSettings settings,
        CancellationToken cancellationToken = default);
}
