/*
 * Resolves a store device's identity from the local SQLite data and reads when that store last
 * synced successfully. An identity is returned only when the location is active, has a bootstrap
 * row for its organization, and that organization is active; any failed check returns null. Each
 * method opens and disposes its own context, so calls share no state.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;
 
public sealed class SqliteLocalStoreDeviceIdentityProvider : ILocalStoreDeviceIdentityProvider
{
    private readonly SqliteChecklistDatabase _database;

    public SqliteLocalStoreDeviceIdentityProvider(SqliteChecklistDatabase database)
    {
        _database = database;
    }

    public async Task<StoreDeviceIdentity?> GetAsync(
        Guid storeDeviceId,
        Guid storeLocationId,
        CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();

        var location = await db.StoreLocations
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == storeLocationId && x.IsActive, cancellationToken);

        if (location is null)
        {
            return null;
        }

        // The bootstrap row must match both the location and its owning organization.
        var hasBootstrap = await db.StoreBootstrapStates
            .AnyAsync(x => x.StoreLocationId == location.Id && x.OrganizationId == location.OrganizationId, cancellationToken);

        if (!hasBootstrap)
        {
            return null;
        }

        var organization = await db.Organizations
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == location.OrganizationId && x.IsActive, cancellationToken);

        if (organization is null)
        {
            return null;
        }

        // The device id is passed through as given; nothing here checks it against stored data.
        return new StoreDeviceIdentity(
            storeDeviceId,
            organization.Id,
            organization.Name,
            location.Id,
            location.Name,
            true,
            null);
    }

    public async Task<DateTimeOffset?> GetLastSuccessfulSyncAtUtcAsync(
        Guid storeLocationId,
        CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();

        // No row gives null; more than one row for the location makes SingleOrDefaultAsync throw.
        var value = await db.StoreBootstrapStates
            .AsNoTracking()
            .Where(x => x.StoreLocationId == storeLocationId)
            .Select(x => x.LastSuccessfulSyncAtUtc)
            .SingleOrDefaultAsync(cancellationToken);

        // Marking the value as UTC keeps the offset at zero, so a stored 10:00 becomes 10:00
        // +00:00 rather than taking the machine's local offset.
        return value.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc))
            : null;
    }
}
