using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>Шаг 3→4: IsActive в EmployeeStoreLocations; таблицы bootstrap и sync записей.</summary>
internal static class Migration_3_to_4
{
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 3,
        toVersion: 4,
        applyAsync: ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();
        // Assumes EmployeeStoreLocations exists, as created in step 2→3. If it does not, the check
        // returns false and the ALTER runs against a missing table.
        if (!await ColumnExistsAsync(
                connection,
                "EmployeeStoreLocations",
                "IsActive",
                cancellationToken))
        {
            // SQLite needs a default for an added NOT NULL column. Here the default of 1 marks
            // every existing link as active.
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE EmployeeStoreLocations ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1;",
                cancellationToken);
        }

        // Sends several statements in one call. StoreBootstrapStates allows one row per store.
        // ServerSyncRecords allows one row per entity type, entity id and store. Both use the
        // (OrganizationId, Id) store key made unique in step 2→3.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS StoreBootstrapStates (
                StoreLocationId TEXT NOT NULL CONSTRAINT PK_StoreBootstrapStates PRIMARY KEY,
                OrganizationId TEXT NOT NULL,
                HistoryFromDate TEXT NOT NULL,
                LastSuccessfulSyncAtUtc TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (OrganizationId, StoreLocationId)
                    REFERENCES StoreLocations (OrganizationId, Id) ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS ServerSyncRecords (
                EntityType INTEGER NOT NULL,
                EntityId TEXT NOT NULL,
                StoreLocationId TEXT NOT NULL,
                OrganizationId TEXT NOT NULL,
                ServerRevision INTEGER NULL,
                ContentHash TEXT NOT NULL,
                LastSyncedAtUtc TEXT NOT NULL,
                CONSTRAINT PK_ServerSyncRecords PRIMARY KEY (EntityType, EntityId, StoreLocationId),
                FOREIGN KEY (OrganizationId, StoreLocationId)
                    REFERENCES StoreLocations (OrganizationId, Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_ServerSyncRecords_OrganizationId_StoreLocationId_EntityType
                ON ServerSyncRecords (OrganizationId, StoreLocationId, EntityType);
            """, cancellationToken);
    }

    /// <summary>
    /// Opens the connection only if needed and restores its state in finally. It returns true when
    /// table_info lists the column, compared without regard to case.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(
        DbConnection connection,
        string table,
        string column,
        CancellationToken cancellationToken)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await connection.OpenAsync(cancellationToken);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA table_info('{table}');";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        finally
        {
            if (!wasOpen)
                await connection.CloseAsync();
        }
    }
}
