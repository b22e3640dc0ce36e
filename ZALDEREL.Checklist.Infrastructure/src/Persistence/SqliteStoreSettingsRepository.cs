/*
 * Reads and writes the current location's store settings through short-lived SQLite contexts,
 * keyed by the current location id rather than any id on the caller's object. An update copies the
 * setting flags onto the stored row, creating it if absent, writes identity and timestamps back
 * into the caller's object, and enqueues a sync outbox entry. When the climate module is enabled
 * under one specific product profile, default temperature-humidity task definitions are added or
 * reactivated before one final SaveChangesAsync.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Templates;
using Microsoft.EntityFrameworkCore;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteStoreSettingsRepository : IStoreSettingsRepository
{
    private readonly SqliteChecklistDatabase _database;
    private readonly ICurrentLocationContext _currentLocation;
    private readonly IOnlineSessionContext? _session;

    public SqliteStoreSettingsRepository(
        SqliteChecklistDatabase database,
        ICurrentLocationContext currentLocation,
        IOnlineSessionContext? session = null)
    {
        _database = database;
        _currentLocation = currentLocation;
        _session = session;
    }

    public async Task<StoreSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = _database.CreateContext();
        var item = await db.StoreSettings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.StoreLocationId == _currentLocation.LocationId, ct);

        // A missing row yields unsaved defaults for the current location, so callers never receive
        // null.
        return item ?? new StoreSettings { StoreLocationId = _currentLocation.LocationId };
    }

    public async Task UpdateAsync(StoreSettings value, CancellationToken ct = default)
    {
        await using var db = _database.CreateContext();

        // Tracked query, so the assignments below are picked up by SaveChangesAsync.
        var stored = await db.StoreSettings.SingleOrDefaultAsync(x => x.StoreLocationId == _currentLocation.LocationId, ct);
        var now = DateTime.UtcNow;

        if (stored is null)
        {
            stored = new StoreSettings
            {
                StoreLocationId = _currentLocation.LocationId,
                CreatedAtUtc = value.CreatedAtUtc == default ? now : value.CreatedAtUtc
            };
            db.StoreSettings.Add(stored);
        }

        stored.AutostartEnabled = value.AutostartEnabled;
        stored.TrayEnabled = value.TrayEnabled;
        stored.ForbidPreviousDayCompletion = value.ForbidPreviousDayCompletion;
        stored.DailyTasksModuleEnabled = value.DailyTasksModuleEnabled;
        stored.ClimateModuleEnabled = value.ClimateModuleEnabled;
        stored.InternalTasksModuleEnabled = value.InternalTasksModuleEnabled;
        stored.UpdatedAtUtc = now;

        // Echoes the stored values back so the caller's object matches what is saved.
        value.StoreLocationId = stored.StoreLocationId;
        value.CreatedAtUtc = stored.CreatedAtUtc;
        value.UpdatedAtUtc = stored.UpdatedAtUtc;

        await Sync.SqliteStoreSyncOutboxSupport.EnqueueStoreSettingsAsync(db, _session, stored, ct);

        if (stored.ClimateModuleEnabled
            && string.Equals(ProductProfiles.Current.Id, "mirinor", StringComparison.Ordinal))
        {
            var existing = await db.TaskDefinitions
                .Where(x => x.StoreLocationId == stored.StoreLocationId && x.ExecutionType == TaskExecutionType.TemperatureHumidity)
                .ToListAsync(ct);

            foreach (var seed in ClimateTaskDefaults.Create(stored.StoreLocationId, now))
            {
                // A day block already covered by any active, non-deleted climate task is skipped,
                // even when that task is not this seed.
                if (existing.Any(x => x.DayBlock == seed.DayBlock && x.IsActive && !x.IsDeleted))
                {
                    continue;
                }

                // Otherwise a seed whose Id is not loaded is added, and a matching inactive or
                // deleted row is revived instead.
                var existingSeed = existing.SingleOrDefault(x => x.Id == seed.Id);
                if (existingSeed is null)
                {
                    db.TaskDefinitions.Add(seed);
                    continue;
                }

                existingSeed.IsActive = true;
                existingSeed.IsDeleted = false;
                existingSeed.ArchivedAtUtc = null;
                existingSeed.UpdatedAtUtc = now;
            }
        }

        await db.SaveChangesAsync(ct);
    }
}
