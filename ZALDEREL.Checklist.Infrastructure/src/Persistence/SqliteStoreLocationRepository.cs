/*
 * Loads and inserts store locations, with each call opening and disposing its own context. A
 * lookup returns an untracked entity. An insert first requires that the location's organization
 * exists and is active, and it throws before anything is saved if not.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteStoreLocationRepository : IStoreLocationRepository
{
    private readonly SqliteChecklistDatabase database;

    public SqliteStoreLocationRepository(SqliteChecklistDatabase database)
    {
        this.database = database;
    }

    public async Task<StoreLocation?> GetByIdAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // SingleOrDefaultAsync returns null when no location has this id and throws if more than
        // one does.
        return await db.StoreLocations
            .AsNoTracking()
            .SingleOrDefaultAsync(location => location.Id == storeLocationId, cancellationToken);
    }

    public async Task AddAsync(StoreLocation storeLocation, CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        // A missing or inactive organization gives the same exception, and in that case nothing is
        // added.
        if (!await db.Organizations.AnyAsync(organization => organization.Id == storeLocation.OrganizationId && organization.IsActive, cancellationToken))
        {
            throw new InvalidOperationException("Активная организация не найдена.");
        }

        db.StoreLocations.Add(storeLocation);
        await db.SaveChangesAsync(cancellationToken);
    }
}
