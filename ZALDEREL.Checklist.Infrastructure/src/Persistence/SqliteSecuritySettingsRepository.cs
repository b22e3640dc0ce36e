/*
 * Stores and reads the security settings row (PIN hash data, failed-attempt counters and lockout
 * times) for the organization that owns the current store location. Each public method opens and
 * disposes its own context. Each one resolves the organization from the active current location
 * through GetCurrentOrganizationIdAsync and scopes its query to it, so callers never pass an
 * organization id. Add allows one row per organization, and Update copies selected fields onto the
 * stored row.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteSecuritySettingsRepository : ISecuritySettingsRepository
{
    private SqliteChecklistDatabase _database;
    private ICurrentLocationContext _currentLocation;

    public SqliteSecuritySettingsRepository(SqliteChecklistDatabase database, ICurrentLocationContext currentLocation)
    {
        _database = database;
        _currentLocation = currentLocation;
    }

    public async Task<SecuritySettings?> GetAsync(CancellationToken cancellationToken = default)
    {
        await using ChecklistDbContext db = _database.CreateContext();
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        // The read is untracked because the context is disposed on return. If several rows exist
        // for the organization, the oldest by CreatedAtUtc is returned. Null means none has been
        // added yet.
        return await db.SecuritySettings.AsNoTracking()
            .Where(settings => settings.OrganizationId == organizationId)
            .OrderBy(settings => settings.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task AddAsync(SecuritySettings settings, CancellationToken cancellationToken = default)
    {
        await using ChecklistDbContext db = _database.CreateContext();
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        // Only one settings row is allowed per organization, so a second Add throws before
        // inserting.
        if (await db.SecuritySettings.AnyAsync(item => item.OrganizationId == organizationId, cancellationToken))
        {
            throw new InvalidOperationException("Настройки безопасности уже существуют.");
        }

        // Any organization the caller set is replaced by the resolved one.
        settings.OrganizationId = organizationId;
        db.SecuritySettings.Add(settings);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(SecuritySettings settings, CancellationToken cancellationToken = default)
    {
        await using ChecklistDbContext db = _database.CreateContext();
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        // Matching on both Id and organization means settings of another organization are reported
        // as not found rather than changed.
        SecuritySettings entity = await db.SecuritySettings
            .SingleOrDefaultAsync(item => item.Id == settings.Id && item.OrganizationId == organizationId, cancellationToken)
            ?? throw new InvalidOperationException("Настройки безопасности не найдены.");

        // Only these fields are copied. Id, OrganizationId and CreatedAtUtc keep their stored
        // values, and SaveChangesAsync writes the tracked entity's changes.
        entity.PinHash = settings.PinHash;
        entity.PinSalt = settings.PinSalt;
        entity.PinIterations = settings.PinIterations;
        entity.PinHashAlgorithm = settings.PinHashAlgorithm;
        entity.FailedPinAttempts = settings.FailedPinAttempts;
        entity.LockedUntilUtc = settings.LockedUntilUtc;
        entity.FailedServicePinAttempts = settings.FailedServicePinAttempts;
        entity.ServicePinLockedUntilUtc = settings.ServicePinLockedUntilUtc;
        entity.UpdatedAtUtc = settings.UpdatedAtUtc;
        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task<Guid> GetCurrentOrganizationIdAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        Guid locationId = _currentLocation.LocationId;
        Guid organizationId = await db.StoreLocations
            .Where(location => location.Id == locationId && location.IsActive)
            .Select(location => location.OrganizationId)
            .SingleOrDefaultAsync(cancellationToken);
        // SingleOrDefaultAsync yields Guid.Empty when no active location has this id, so an
        // unknown or inactive location ends in this exception.
        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException("Текущая торговая точка не найдена или отключена.");
        }

        return organizationId;
    }
}
