using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

internal static class Migration_1_to_2
{
    /// <summary>
    /// Pairs the version step 1 to 2 with ApplyAsync, which does the work on the context it is
    /// given.
    /// </summary>
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 1,
        toVersion: 2,
        applyAsync: ApplyAsync);

    /// <summary>
    /// The order matters. The rebuilt tables get foreign keys to Organizations and StoreLocations,
    /// and their copied rows point at the seeded default IDs, so those tables and rows must exist
    /// before any rebuild runs.
    /// </summary>
    private static async Task ApplyAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        await CreateOrganizationTablesAsync(db, cancellationToken);
        await InsertDefaultScopeAsync(db, cancellationToken);

        // The same underlying connection is used for every column check. ColumnExistsAsync opens
        // it only if it is closed and restores that state afterwards.
        var connection = db.Database.GetDbConnection();

        // The check is on the new column, not on a version number. A database whose
        // TaskDefinitions already has StoreLocationId skips this rebuild, including the three
        // dependent tables rebuilt with it.
        if (!await ColumnExistsAsync(
            connection,
            "TaskDefinitions",
            "StoreLocationId",
            cancellationToken))
        {
            await RebuildTaskTablesAsync(db, cancellationToken);
        }

        if (!await ColumnExistsAsync(
            connection,
            "DailyRules",
            "StoreLocationId",
            cancellationToken))
        {
            await RebuildDailyRulesAsync(db, cancellationToken);
        }

        if (!await ColumnExistsAsync(
            connection,
            "SecuritySettings",
            "OrganizationId",
            cancellationToken))
        {
            await RebuildSecuritySettingsAsync(db, cancellationToken);
        }

        // Runs after all rebuilds because dropping an old table also drops its indexes, and the
        // renamed copies start without any.
        await EnsureIndexesAsync(db, cancellationToken);
    }

    /// <summary>
    /// IF NOT EXISTS makes both statements no-ops on a database that already has these tables.
    /// Organizations is created first so the StoreLocations foreign key names an existing table.
    /// </summary>
    private static async Task CreateOrganizationTablesAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        const string createOrganizations =
"""
CREATE TABLE IF NOT EXISTS Organizations (
    Id TEXT NOT NULL CONSTRAINT PK_Organizations PRIMARY KEY,
    Name TEXT NOT NULL,
    IsActive INTEGER NOT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);
""";

        const string createStoreLocations =
"""
CREATE TABLE IF NOT EXISTS StoreLocations (
    Id TEXT NOT NULL CONSTRAINT PK_StoreLocations PRIMARY KEY,
    OrganizationId TEXT NOT NULL,
    Name TEXT NOT NULL,
    IsActive INTEGER NOT NULL,
    DisplayOrder INTEGER NOT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    CONSTRAINT FK_StoreLocations_Organizations_OrganizationId
        FOREIGN KEY (OrganizationId) REFERENCES Organizations (Id) ON DELETE RESTRICT
);
""";

        await db.Database.ExecuteSqlRawAsync(createOrganizations, cancellationToken);
        await db.Database.ExecuteSqlRawAsync(createStoreLocations, cancellationToken);
    }

    /// <summary>
    /// ON CONFLICT(Id) DO NOTHING means a rerun leaves an existing default row untouched, keeping
    /// its name and original timestamps rather than refreshing them. The interpolated values are
    /// sent as command parameters, not spliced into the SQL text.
    /// </summary>
    private static async Task InsertDefaultScopeAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        // One timestamp is shared by both created and updated columns of both rows.
        var nowUtc = DateTime.UtcNow;

        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
INSERT INTO Organizations (Id, Name, IsActive, CreatedAtUtc, UpdatedAtUtc)
VALUES (
    {DefaultOrganizationScope.DefaultZalderelOrganizationId},
    {"ZALDEREL"},
    {true},
    {nowUtc},
    {nowUtc})
ON CONFLICT(Id) DO NOTHING;
""",
            cancellationToken);

        // Inserted after the organization because its OrganizationId refers to that row. It gets
        // display order 10.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
INSERT INTO StoreLocations (
    Id, OrganizationId, Name, IsActive, DisplayOrder, CreatedAtUtc, UpdatedAtUtc)
VALUES (
    {DefaultOrganizationScope.DefaultNovorossiyskLocationId},
    {DefaultOrganizationScope.DefaultZalderelOrganizationId},
    {"Новороссийск"},
    {true},
    {10},
    {nowUtc},
    {nowUtc})
ON CONFLICT(Id) DO NOTHING;
""",
            cancellationToken);
    }

    /// <summary>
    /// Four tables are rebuilt together because executions, readings and snapshots hold foreign
    /// keys to TaskDefinitions. Each new child table references TaskDefinitions_v2, so the parent
    /// copy must exist and be filled before the children are created and filled.
    /// </summary>
    private static async Task RebuildTaskTablesAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        await db.Database.ExecuteSqlRawAsync(
"""
CREATE TABLE TaskDefinitions_v2 (
    Id TEXT NOT NULL CONSTRAINT PK_TaskDefinitions PRIMARY KEY,
    StoreLocationId TEXT NOT NULL,
    Name TEXT NOT NULL,
    Description TEXT NULL,
    IsActive INTEGER NOT NULL,
    DisplayOrder INTEGER NOT NULL,
    DayBlock INTEGER NOT NULL,
    ExecutionType INTEGER NOT NULL,
    ScheduleType INTEGER NOT NULL,
    ScheduledTime TEXT NULL,
    ScheduledDayOfWeek INTEGER NULL,
    ScheduledDayOfMonth INTEGER NULL,
    OneTimeDate TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    ArchivedAtUtc TEXT NULL,
    CONSTRAINT FK_TaskDefinitions_StoreLocations_StoreLocationId
        FOREIGN KEY (StoreLocationId) REFERENCES StoreLocations (Id) ON DELETE RESTRICT
);
""",
            cancellationToken);

        // Every existing task definition is assigned the default store location. All other columns
        // are copied unchanged and matched by position, so the two column lists must stay in the
        // same order.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
INSERT INTO TaskDefinitions_v2 (
    Id, StoreLocationId, Name, Description, IsActive, DisplayOrder, DayBlock,
    ExecutionType, ScheduleType, ScheduledTime, ScheduledDayOfWeek,
    ScheduledDayOfMonth, OneTimeDate, CreatedAtUtc, UpdatedAtUtc,
    IsDeleted, ArchivedAtUtc)
SELECT
    Id, {DefaultOrganizationScope.DefaultNovorossiyskLocationId}, Name, Description,
    IsActive, DisplayOrder, DayBlock, ExecutionType, ScheduleType, ScheduledTime,
    ScheduledDayOfWeek, ScheduledDayOfMonth, OneTimeDate, CreatedAtUtc, UpdatedAtUtc,
    IsDeleted, ArchivedAtUtc
FROM TaskDefinitions;
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
"""
CREATE TABLE TaskExecutions_v2 (
    Id TEXT NOT NULL CONSTRAINT PK_TaskExecutions PRIMARY KEY,
    TaskDefinitionId TEXT NOT NULL,
    WorkDate TEXT NOT NULL,
    Completed INTEGER NOT NULL,
    CompletedAtUtc TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    CONSTRAINT FK_TaskExecutions_TaskDefinitions_TaskDefinitionId
        FOREIGN KEY (TaskDefinitionId) REFERENCES TaskDefinitions_v2 (Id) ON DELETE RESTRICT
);
""",
            cancellationToken);

        // A plain copy. Only the foreign key target changes, and the row IDs are kept so
        // references from other data still resolve.
        await db.Database.ExecuteSqlRawAsync(
"""
INSERT INTO TaskExecutions_v2 (
    Id, TaskDefinitionId, WorkDate, Completed, CompletedAtUtc, CreatedAtUtc, UpdatedAtUtc)
SELECT
    Id, TaskDefinitionId, WorkDate, Completed, CompletedAtUtc, CreatedAtUtc, UpdatedAtUtc
FROM TaskExecutions;
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
"""
CREATE TABLE TemperatureHumidityReadings_v2 (
    Id TEXT NOT NULL CONSTRAINT PK_TemperatureHumidityReadings PRIMARY KEY,
    TaskDefinitionId TEXT NOT NULL,
    WorkDate TEXT NOT NULL,
    TemperatureC TEXT NOT NULL,
    HumidityPercent TEXT NOT NULL,
    RecordedAtUtc TEXT NOT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    CONSTRAINT FK_TemperatureHumidityReadings_TaskDefinitions_TaskDefinitionId
        FOREIGN KEY (TaskDefinitionId) REFERENCES TaskDefinitions_v2 (Id) ON DELETE RESTRICT
);
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
"""
INSERT INTO TemperatureHumidityReadings_v2 (
    Id, TaskDefinitionId, WorkDate, TemperatureC, HumidityPercent,
    RecordedAtUtc, CreatedAtUtc, UpdatedAtUtc)
SELECT
    Id, TaskDefinitionId, WorkDate, TemperatureC, HumidityPercent,
    RecordedAtUtc, CreatedAtUtc, UpdatedAtUtc
FROM TemperatureHumidityReadings;
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
"""
CREATE TABLE TaskHistorySnapshots_v2 (
    Id TEXT NOT NULL CONSTRAINT PK_TaskHistorySnapshots PRIMARY KEY,
    TaskDefinitionId TEXT NOT NULL,
    WorkDate TEXT NOT NULL,
    Name TEXT NOT NULL,
    Description TEXT NULL,
    DisplayOrder INTEGER NOT NULL,
    DayBlock INTEGER NOT NULL,
    ExecutionType INTEGER NOT NULL,
    ScheduleType INTEGER NOT NULL,
    ScheduledTime TEXT NULL,
    ScheduledDayOfWeek INTEGER NULL,
    ScheduledDayOfMonth INTEGER NULL,
    OneTimeDate TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    CONSTRAINT FK_TaskHistorySnapshots_TaskDefinitions_TaskDefinitionId
        FOREIGN KEY (TaskDefinitionId) REFERENCES TaskDefinitions_v2 (Id) ON DELETE RESTRICT
);
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
"""
INSERT INTO TaskHistorySnapshots_v2 (
    Id, TaskDefinitionId, WorkDate, Name, Description, DisplayOrder, DayBlock,
    ExecutionType, ScheduleType, ScheduledTime, ScheduledDayOfWeek,
    ScheduledDayOfMonth, OneTimeDate, CreatedAtUtc, UpdatedAtUtc)
SELECT
    Id, TaskDefinitionId, WorkDate, Name, Description, DisplayOrder, DayBlock,
    ExecutionType, ScheduleType, ScheduledTime, ScheduledDayOfWeek,
    ScheduledDayOfMonth, OneTimeDate, CreatedAtUtc, UpdatedAtUtc
FROM TaskHistorySnapshots;
""",
            cancellationToken);

        // The children are dropped before TaskDefinitions so the parent is never dropped while
        // tables that reference it with ON DELETE RESTRICT still exist.
        await db.Database.ExecuteSqlRawAsync("DROP TABLE TaskExecutions;", cancellationToken);
        await db.Database.ExecuteSqlRawAsync("DROP TABLE TemperatureHumidityReadings;", cancellationToken);
        await db.Database.ExecuteSqlRawAsync("DROP TABLE TaskHistorySnapshots;", cancellationToken);
        await db.Database.ExecuteSqlRawAsync("DROP TABLE TaskDefinitions;", cancellationToken);

        // After the rename, the child tables' REFERENCES clauses still name TaskDefinitions_v2 in
        // their text. SQLite's table rename rewrites those references to the new name. Renaming
        // the parent first keeps the children consistent before they are renamed themselves.
        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE TaskDefinitions_v2 RENAME TO TaskDefinitions;",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE TaskExecutions_v2 RENAME TO TaskExecutions;",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE TemperatureHumidityReadings_v2 RENAME TO TemperatureHumidityReadings;",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE TaskHistorySnapshots_v2 RENAME TO TaskHistorySnapshots;",
            cancellationToken);
    }

    /// <summary>
    /// The same create, copy, drop and rename pattern as the task tables. No other table here
    /// references DailyRules, so it can be rebuilt alone.
    /// </summary>
    private static async Task RebuildDailyRulesAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        await db.Database.ExecuteSqlRawAsync(
"""
CREATE TABLE DailyRules_v2 (
    Id TEXT NOT NULL CONSTRAINT PK_DailyRules PRIMARY KEY,
    StoreLocationId TEXT NOT NULL,
    DisplayOrder INTEGER NOT NULL,
    Title TEXT NOT NULL,
    Body TEXT NOT NULL,
    IsActive INTEGER NOT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    CONSTRAINT FK_DailyRules_StoreLocations_StoreLocationId
        FOREIGN KEY (StoreLocationId) REFERENCES StoreLocations (Id) ON DELETE RESTRICT
);
""",
            cancellationToken);

        // Every existing rule goes to the default store location. For example, a rule with display
        // order 3 keeps 3 and gains that location's ID.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
INSERT INTO DailyRules_v2 (
    Id, StoreLocationId, DisplayOrder, Title, Body, IsActive, CreatedAtUtc, UpdatedAtUtc)
SELECT
    Id, {DefaultOrganizationScope.DefaultNovorossiyskLocationId}, DisplayOrder,
    Title, Body, IsActive, CreatedAtUtc, UpdatedAtUtc
FROM DailyRules;
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync("DROP TABLE DailyRules;", cancellationToken);
        await db.Database.ExecuteSqlRawAsync("ALTER TABLE DailyRules_v2 RENAME TO DailyRules;", cancellationToken);
    }

    /// <summary>
    /// Scopes settings to an organization rather than a store location. Each copied row gets the
    /// default organization ID.
    /// </summary>
    private static async Task RebuildSecuritySettingsAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        await db.Database.ExecuteSqlRawAsync(
"""
CREATE TABLE SecuritySettings_v2 (
    Id TEXT NOT NULL CONSTRAINT PK_SecuritySettings PRIMARY KEY,
    OrganizationId TEXT NOT NULL,
    PinHash BLOB NOT NULL,
    PinSalt BLOB NOT NULL,
    PinIterations INTEGER NOT NULL,
    PinHashAlgorithm TEXT NOT NULL,
    FailedPinAttempts INTEGER NOT NULL DEFAULT 0,
    LockedUntilUtc TEXT NULL,
    FailedServicePinAttempts INTEGER NOT NULL DEFAULT 0,
    ServicePinLockedUntilUtc TEXT NULL,
    CreatedAtUtc TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    CONSTRAINT FK_SecuritySettings_Organizations_OrganizationId
        FOREIGN KEY (OrganizationId) REFERENCES Organizations (Id) ON DELETE RESTRICT
);
""",
            cancellationToken);

        // Hashes, salts, iteration counts and lockout counters are copied as stored, so existing
        // PINs keep verifying after the rebuild.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
INSERT INTO SecuritySettings_v2 (
    Id, OrganizationId, PinHash, PinSalt, PinIterations, PinHashAlgorithm,
    FailedPinAttempts, LockedUntilUtc, FailedServicePinAttempts,
    ServicePinLockedUntilUtc, CreatedAtUtc, UpdatedAtUtc)
SELECT
    Id, {DefaultOrganizationScope.DefaultZalderelOrganizationId}, PinHash, PinSalt,
    PinIterations, PinHashAlgorithm, FailedPinAttempts, LockedUntilUtc,
    FailedServicePinAttempts, ServicePinLockedUntilUtc, CreatedAtUtc, UpdatedAtUtc
FROM SecuritySettings;
""",
            cancellationToken);

        await db.Database.ExecuteSqlRawAsync("DROP TABLE SecuritySettings;", cancellationToken);
        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE SecuritySettings_v2 RENAME TO SecuritySettings;",
            cancellationToken);
    }

    /// <summary>
    /// Each statement uses IF NOT EXISTS, so indexes that survived an earlier run are skipped. The
    /// unique indexes allow one execution, reading and snapshot per task per WorkDate, and one
    /// settings row per organization.
    /// </summary>
    private static async Task EnsureIndexesAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken)
    {
        string[] statements =
        [
            "CREATE INDEX IF NOT EXISTS IX_StoreLocations_OrganizationId_DisplayOrder ON StoreLocations (OrganizationId, DisplayOrder);",
            "CREATE INDEX IF NOT EXISTS IX_TaskDefinitions_StoreLocationId_IsDeleted_IsActive_ScheduleType ON TaskDefinitions (StoreLocationId, IsDeleted, IsActive, ScheduleType);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_TaskExecutions_TaskDefinitionId_WorkDate ON TaskExecutions (TaskDefinitionId, WorkDate);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_TemperatureHumidityReadings_TaskDefinitionId_WorkDate ON TemperatureHumidityReadings (TaskDefinitionId, WorkDate);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_TaskHistorySnapshots_TaskDefinitionId_WorkDate ON TaskHistorySnapshots (TaskDefinitionId, WorkDate);",
            "CREATE INDEX IF NOT EXISTS IX_TaskHistorySnapshots_WorkDate ON TaskHistorySnapshots (WorkDate);",
            "CREATE INDEX IF NOT EXISTS IX_DailyRules_StoreLocationId_DisplayOrder ON DailyRules (StoreLocationId, DisplayOrder);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_SecuritySettings_OrganizationId ON SecuritySettings (OrganizationId);"
        ];

        foreach (var sql in statements)
        {
            await db.Database.ExecuteSqlRawAsync(sql, cancellationToken);
        }
    }

    private static async Task<bool> ColumnExistsAsync(
        System.Data.Common.DbConnection connection,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        // The connection state is remembered so it is closed in finally only if this method opened
        // it. A connection the caller already had open is left open.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;

        if (!wasOpen)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA table_info('{tableName?.Replace("'", "''")}');";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Column 1 of table_info's result is the column name. Column 0 is its ordinal
                // position.
                if (string.Equals(
                    reader.GetString(1),
                    columnName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            if (!wasOpen)
            {
                await connection.CloseAsync();
            }
        }
    }
}
