using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>Шаг 5→6: удаление DailyRules и настройки магазина.</summary>
internal static class Migration_5_to_6
{
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 5,
        toVersion: 6,
        applyAsync: ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();
        // The DEFAULT 0 below leaves every existing rule marked as not deleted. The check assumes
        // the DailyRules table exists.
        if (!await ColumnExistsAsync(connection, "DailyRules", "IsDeleted", cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE DailyRules ADD COLUMN IsDeleted INTEGER NOT NULL DEFAULT 0;",
                cancellationToken);
        }

        // This column is nullable with no default, so existing rules start with no archive time.
        if (!await ColumnExistsAsync(connection, "DailyRules", "ArchivedAtUtc", cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE DailyRules ADD COLUMN ArchivedAtUtc TEXT NULL;",
                cancellationToken);
        }

        // The index column order suits lookups by store and flags sorted by DisplayOrder. The
        // INSERT…SELECT gives every store that has no settings row a row whose values repeat the
        // column defaults (1,0,1,1,1,1). Both timestamps come from SQLite's 'now', which is UTC,
        // written as text with fractional seconds. NOT EXISTS turns a rerun into a no-op.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS IX_DailyRules_StoreLocationId_IsDeleted_IsActive_DisplayOrder
                ON DailyRules (StoreLocationId, IsDeleted, IsActive, DisplayOrder);
            CREATE TABLE IF NOT EXISTS StoreSettings (
                StoreLocationId TEXT NOT NULL CONSTRAINT PK_StoreSettings PRIMARY KEY,
                AutostartEnabled INTEGER NOT NULL DEFAULT 1,
                TrayEnabled INTEGER NOT NULL DEFAULT 0,
                ForbidPreviousDayCompletion INTEGER NOT NULL DEFAULT 1,
                DailyTasksModuleEnabled INTEGER NOT NULL DEFAULT 1,
                ClimateModuleEnabled INTEGER NOT NULL DEFAULT 1,
                InternalTasksModuleEnabled INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_StoreSettings_StoreLocations_StoreLocationId
                    FOREIGN KEY (StoreLocationId) REFERENCES StoreLocations (Id) ON DELETE RESTRICT
            );
            INSERT INTO StoreSettings (
                    StoreLocationId, AutostartEnabled, TrayEnabled,
                    ForbidPreviousDayCompletion, DailyTasksModuleEnabled,
                    ClimateModuleEnabled, InternalTasksModuleEnabled,
                    CreatedAtUtc, UpdatedAtUtc)
                SELECT Id, 1, 0, 1, 1, 1, 1,
                    strftime('%Y-%m-%d %H:%M:%f', 'now'),
                    strftime('%Y-%m-%d %H:%M:%f', 'now')
                FROM StoreLocations
                WHERE NOT EXISTS (
                    SELECT 1 FROM StoreSettings WHERE StoreSettings.StoreLocationId = StoreLocations.Id);
            """, cancellationToken);
    }

    /// <summary>
    /// Returns true when table_info lists the column, compared without regard to case. It opens the
    /// connection only if it was closed and closes it again only in that case.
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
