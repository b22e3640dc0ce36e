/*
 * Reads and writes daily rules through EF Core, always limited to the current location's
 * LocationId. Each method creates its own context and disposes it when done, so no tracked state
 * carries over between calls. Reads are untracked. Each write hands the tracked rule and the
 * optional session context to the sync outbox helper on the same context before SaveChangesAsync,
 * so anything that helper adds is saved in that same call.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteDailyRuleRepository : IDailyRuleRepository
{
    private readonly SqliteChecklistDatabase _database;
    private readonly ICurrentLocationContext _currentLocation;
    private readonly IOnlineSessionContext? _sessionContext;

    public SqliteDailyRuleRepository(
        SqliteChecklistDatabase database,
        ICurrentLocationContext currentLocation,
        IOnlineSessionContext? sessionContext = null)
    {
        _database = database;
        _currentLocation = currentLocation;
        _sessionContext = sessionContext;
    }

    public async Task<IReadOnlyList<DailyRule>> GetAllAsync(
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();

        // A rule is returned when it belongs to this location, is not deleted, and is active
        // unless includeInactive is true. For example, an inactive rule appears only with
        // includeInactive set. Results are sorted by DisplayOrder, then Title.
        return await db.DailyRules
            .AsNoTracking()
            .Where(rule =>
                rule.StoreLocationId == _currentLocation.LocationId &&
                !rule.IsDeleted &&
                (includeInactive || rule.IsActive))
            .OrderBy(rule => rule.DisplayOrder)
            .ThenBy(rule => rule.Title)
            .ToListAsync(cancellationToken);
    }

    public async Task<DailyRule?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();

        // Returns null when the id exists only under another location.
        return await db.DailyRules
            .AsNoTracking()
            .SingleOrDefaultAsync(
                rule => rule.Id == id && rule.StoreLocationId == _currentLocation.LocationId,
                cancellationToken);
    }

    public async Task AddAsync(DailyRule rule, CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();
        // The caller's object is changed here, so any StoreLocationId it carried is replaced.
        rule.StoreLocationId = _currentLocation.LocationId;
        db.DailyRules.Add(rule);
        await SqliteStoreSyncOutboxSupport.EnqueueRuleAsync(db, _sessionContext, rule, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(DailyRule rule, CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();
        // The rule must already exist at this location, or an InvalidOperationException is thrown.
        var existing = await db.DailyRules.SingleOrDefaultAsync(
            item => item.Id == rule.Id && item.StoreLocationId == _currentLocation.LocationId,
            cancellationToken) ?? throw new InvalidOperationException("Правило не найдено.");
        // Only these fields are copied. DisplayOrder, StoreLocationId and Id keep their stored
        // values.
        existing.Title = rule.Title;
        existing.Body = rule.Body;
        existing.IsActive = rule.IsActive;
        existing.IsDeleted = rule.IsDeleted;
        existing.ArchivedAtUtc = rule.ArchivedAtUtc;
        existing.UpdatedAtUtc = rule.UpdatedAtUtc;
        await SqliteStoreSyncOutboxSupport.EnqueueRuleAsync(db, _sessionContext, existing, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task ArchiveAsync(Guid id, DateTime archivedAtUtc, CancellationToken cancellationToken = default)
    {
        await using var db = _database.CreateContext();
        // SingleAsync throws when no rule matches at this location.
        var rule = await db.DailyRules.SingleAsync(
            x => x.Id == id && x.StoreLocationId == _currentLocation.LocationId,
            cancellationToken);
        // Archiving also deactivates the rule, and UpdatedAtUtc is set to the archive time.
        rule.IsDeleted = true;
        rule.IsActive = false;
        rule.ArchivedAtUtc = archivedAtUtc;
        rule.UpdatedAtUtc = archivedAtUtc;
        await SqliteStoreSyncOutboxSupport.EnqueueRuleAsync(db, _sessionContext, rule, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }
}
