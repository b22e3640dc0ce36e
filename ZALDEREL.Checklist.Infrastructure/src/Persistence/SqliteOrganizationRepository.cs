/*
 * Reads one organization by id, using a fresh context for each call and no change tracking, so the
 * returned entity is detached. It returns null when no row matches, and SingleOrDefaultAsync
 * throws if more than one row matches.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteOrganizationRepository : IOrganizationRepository
{
    private readonly SqliteChecklistDatabase database;

    public SqliteOrganizationRepository(SqliteChecklistDatabase database)
    {
        this.database = database;
    }

    public async Task<Organization?> GetByIdAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        await using var db = database.CreateContext();
        return await db.Organizations
            .AsNoTracking()
            .SingleOrDefaultAsync(organization => organization.Id == organizationId, cancellationToken);
    }
}
