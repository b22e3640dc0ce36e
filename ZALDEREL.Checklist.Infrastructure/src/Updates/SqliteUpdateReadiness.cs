using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// An update may install only when no local change waits in the sync outbox.
/// </summary>
public sealed class SqliteUpdateReadiness : IUpdateInstallReadiness
{
    private readonly SqliteChecklistDatabase _database;

    public SqliteUpdateReadiness(SqliteChecklistDatabase database)
    {
        _database = database;
    }

    public async Task<bool> CanInstallAsync(CancellationToken cancellationToken)
    {
        await using ChecklistDbContext db = _database.CreateContext();
        return !await db.StoreSyncOutbox.AnyAsync(cancellationToken);
    }
}
