/*
 * Adds the StoreSyncOutbox table and its index in a single statement batch, moving the schema from
 * version 4 to 5. IF NOT EXISTS lets the batch run again without error.
 */
using Microsoft.EntityFrameworkCore;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>Шаг 4→5: таблица исходящих sync-операций.</summary>
internal static class Migration_4_to_5
{
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 4,
        toVersion: 5,
        applyAsync: ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        // New rows start with AttemptCount 0 and Status 1. No foreign keys are declared. The index
        // orders rows by device, store, status and then creation time, which serves queries that
        // filter on the first three and sort by CreatedAtUtc.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS StoreSyncOutbox (
                OperationId TEXT NOT NULL CONSTRAINT PK_StoreSyncOutbox PRIMARY KEY,
                StoreDeviceId TEXT NOT NULL,
                StoreLocationId TEXT NOT NULL,
                EntityId TEXT NOT NULL,
                MutationType INTEGER NOT NULL,
                Payload TEXT NOT NULL,
                BaseServerRevision INTEGER NULL,
                CreatedAtUtc TEXT NOT NULL,
                AttemptCount INTEGER NOT NULL DEFAULT 0,
                LastAttemptAtUtc TEXT NULL,
                Status INTEGER NOT NULL DEFAULT 1,
                LastErrorCode TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_StoreSyncOutbox_StoreDeviceId_StoreLocationId_Status_CreatedAtUtc
                ON StoreSyncOutbox (StoreDeviceId, StoreLocationId, Status, CreatedAtUtc);
            """, cancellationToken);
    }
}
