using Microsoft.EntityFrameworkCore;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>
/// Schema step from version 0 to 1: the base schema of one store, with tasks, executions, the
/// climate log, history, daily rules and the PIN. Later steps add stores, employees, sync and
/// metrics on top of it.
/// </summary>
internal static class Migration_0_to_1
{
    /// <summary>
    /// The step is identified as taking schema version 0 to 1. Version 0 is a database that has
    /// none of these tables.
    /// </summary>
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 0,
        toVersion: 1,
        applyAsync: ApplyAsync);

    /// <summary>
    /// IF NOT EXISTS leaves a database that already has these tables as it is, including a new one
    /// that was created from the current model just before the chain runs.
    /// </summary>
    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        // All six tables are created in one command. None of them has StoreLocationId or
        // OrganizationId yet, and no unique or lookup indexes exist yet. Step 1 to 2 adds both by
        // rebuilding the tables and running EnsureIndexesAsync. The three child tables reference
        // TaskDefinitions with ON DELETE RESTRICT. TemperatureC and HumidityPercent are TEXT, the
        // same column type that EF Core's SQLite provider uses for decimals. The failed-attempt
        // counters default to 0, so a row inserted without them starts with no recorded failures.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS TaskDefinitions (
                Id TEXT NOT NULL CONSTRAINT PK_TaskDefinitions PRIMARY KEY,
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
                ArchivedAtUtc TEXT NULL
            );
            CREATE TABLE IF NOT EXISTS TaskExecutions (
                Id TEXT NOT NULL CONSTRAINT PK_TaskExecutions PRIMARY KEY,
                TaskDefinitionId TEXT NOT NULL,
                WorkDate TEXT NOT NULL,
                Completed INTEGER NOT NULL,
                CompletedAtUtc TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_TaskExecutions_TaskDefinitions_TaskDefinitionId
                    FOREIGN KEY (TaskDefinitionId) REFERENCES TaskDefinitions (Id) ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS TemperatureHumidityReadings (
                Id TEXT NOT NULL CONSTRAINT PK_TemperatureHumidityReadings PRIMARY KEY,
                TaskDefinitionId TEXT NOT NULL,
                WorkDate TEXT NOT NULL,
                TemperatureC TEXT NOT NULL,
                HumidityPercent TEXT NOT NULL,
                RecordedAtUtc TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_TemperatureHumidityReadings_TaskDefinitions_TaskDefinitionId
                    FOREIGN KEY (TaskDefinitionId) REFERENCES TaskDefinitions (Id) ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS TaskHistorySnapshots (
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
                    FOREIGN KEY (TaskDefinitionId) REFERENCES TaskDefinitions (Id) ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS DailyRules (
                Id TEXT NOT NULL CONSTRAINT PK_DailyRules PRIMARY KEY,
                DisplayOrder INTEGER NOT NULL,
                Title TEXT NOT NULL,
                Body TEXT NOT NULL,
                IsActive INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS SecuritySettings (
                Id TEXT NOT NULL CONSTRAINT PK_SecuritySettings PRIMARY KEY,
                PinHash BLOB NOT NULL,
                PinSalt BLOB NOT NULL,
                PinIterations INTEGER NOT NULL,
                PinHashAlgorithm TEXT NOT NULL,
                FailedPinAttempts INTEGER NOT NULL DEFAULT 0,
                LockedUntilUtc TEXT NULL,
                FailedServicePinAttempts INTEGER NOT NULL DEFAULT 0,
                ServicePinLockedUntilUtc TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            """, cancellationToken);
    }
}
