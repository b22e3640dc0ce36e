/*
 * Reads store settings straight from the repository. On update it checks administrative access
 * first, then saves, then pushes the saved settings to the administrative sync dispatcher.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class StoreSettingsService : IStoreSettingsService
{
    private readonly IStoreSettingsRepository repository;
    private readonly IAdministrativeSyncDispatcher adminSyncDispatcher;
    private readonly IOwnerPinService ownerPinService;
    private readonly IOnlineSessionContext sessionContext;

    public StoreSettingsService(
        IStoreSettingsRepository repository,
        IAdministrativeSyncDispatcher dispatcher,
        IOwnerPinService ownerPinService,
        IOnlineSessionContext sessionContext)
    {
        this.repository = repository;
        adminSyncDispatcher = dispatcher;
        this.ownerPinService = ownerPinService;
        this.sessionContext = sessionContext;
    }

    public Task<StoreSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        return repository.GetAsync(cancellationToken);
    }

    public async Task UpdateAsync(
        StoreSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Runs before any write, so a rejected caller leaves both the stored settings and the sync
        // untouched.
        AdministrativeAccess.Ensure(ownerPinService, sessionContext);
        await repository.UpdateAsync(settings, cancellationToken);
        // The push comes after the save, so if the save throws, nothing is sent.
        await adminSyncDispatcher.PushStoreSettingsAsync(
            settings,
            cancellationToken);
    }
}
