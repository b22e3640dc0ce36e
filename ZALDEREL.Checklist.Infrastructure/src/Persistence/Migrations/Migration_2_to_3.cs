using Microsoft.EntityFrameworkCore;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>Шаг 2→3: назначенные сотрудники и employee-aware история.</summary>
internal static class Migration_2_to_3
{
    /// <summary>
    /// Binds ApplyAsync to the 2→3 version pair. ApplyAsync changes only the schema and does not
    /// record the version number itself.
    /// </summary>
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 2,
        toVersion: 3,
        applyAsync: ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        // This has to come first. EmployeeStoreLocations references StoreLocations
        // (OrganizationId, Id), and SQLite accepts a foreign-key parent only when its columns are
        // a primary key or carry a unique index.
        await EnsureOrganizationLocationKeyAsync(db, cancellationToken);
        // Runs before the ALTERs below so that Employees exists when the new REFERENCES Employees
        // (Id) columns are added.
        await CreateEmployeeTablesAsync(db, cancellationToken);

        var connection = db.Database.GetDbConnection();
        // SQLite's ADD COLUMN has no IF NOT EXISTS form. Without this check, a second run would
        // fail with a duplicate column error.
        if (!await ColumnExistsAsync(connection, "TaskDefinitions", "AssignedEmployeeId", cancellationToken))
        {
            // The column is nullable and has no default, so existing tasks stay unassigned. When
            // foreign keys are enabled, SQLite allows an added REFERENCES column only if its
            // default is NULL.
            await db.Database.ExecuteSqlRawAsync("""
                ALTER TABLE TaskDefinitions
                ADD COLUMN AssignedEmployeeId TEXT NULL
                    REFERENCES Employees (Id) ON DELETE RESTRICT;
                """, cancellationToken);
        }

        if (!await ColumnExistsAsync(connection, "TaskExecutions", "CompletedByEmployeeId", cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync("""
                ALTER TABLE TaskExecutions
                ADD COLUMN CompletedByEmployeeId TEXT NULL
                    REFERENCES Employees (Id) ON DELETE RESTRICT;
                """, cancellationToken);
        }

        // Needs the connection obtained above so it can run its own column checks.
        await AddHistoryColumnsAsync(db, connection, cancellationToken);
        // Must run after every ALTER, because several indexes cover the columns added above.
        await EnsureIndexesAsync(db, cancellationToken);
    }

    /// <summary>
    /// Builds the unique parent key that the composite foreign keys in EmployeeStoreLocations, and
    /// in the later store tables, point at.
    /// </summary>
    private static async Task EnsureOrganizationLocationKeyAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken) =>
        await db.Database.ExecuteSqlRawAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS AK_StoreLocations_OrganizationId_Id ON StoreLocations (OrganizationId, Id);",
            cancellationToken);

    private static async Task CreateEmployeeTablesAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        // The unique (OrganizationId, Id) constraint is what lets link rows reference an employee
        // together with its organization.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS Employees (
                Id TEXT NOT NULL CONSTRAINT PK_Employees PRIMARY KEY,
                OrganizationId TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                Role INTEGER NOT NULL,
                IsActive INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT AK_Employees_OrganizationId_Id UNIQUE (OrganizationId, Id),
                CONSTRAINT FK_Employees_Organizations_OrganizationId
                    FOREIGN KEY (OrganizationId) REFERENCES Organizations (Id) ON DELETE RESTRICT
            );
            """, cancellationToken);

        // Both composite keys share the row's OrganizationId, so a link is rejected unless the
        // employee and the store belong to that same organization.
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS EmployeeStoreLocations (
                Id TEXT NOT NULL CONSTRAINT PK_EmployeeStoreLocations PRIMARY KEY,
                OrganizationId TEXT NOT NULL,
                EmployeeId TEXT NOT NULL,
                StoreLocationId TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_EmployeeStoreLocations_Employees_OrganizationId_EmployeeId
                    FOREIGN KEY (OrganizationId, EmployeeId)
                    REFERENCES Employees (OrganizationId, Id) ON DELETE RESTRICT,
                CONSTRAINT FK_EmployeeStoreLocations_StoreLocations_OrganizationId_StoreLocationId
                    FOREIGN KEY (OrganizationId, StoreLocationId)
                    REFERENCES StoreLocations (OrganizationId, Id) ON DELETE RESTRICT
            );
            """, cancellationToken);
    }

    private static async Task AddHistoryColumnsAsync(
        ChecklistDbContext db,
        System.Data.Common.DbConnection connection,
        CancellationToken cancellationToken)
    {
        // Adds four snapshot columns, each checked separately. The two id columns reference
        // Employees, while the name snapshots are plain text with no reference, so a stored name
        // keeps the value it had when the snapshot was taken.
        if (!await ColumnExistsAsync(connection, "TaskHistorySnapshots", "AssignedEmployeeId", cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync("""
                ALTER TABLE TaskHistorySnapshots
                ADD COLUMN AssignedEmployeeId TEXT NULL
                    REFERENCES Employees (Id) ON DELETE RESTRICT;
                """, cancellationToken);
        }

        if (!await ColumnExistsAsync(
                connection,
                "TaskHistorySnapshots",
                "AssignedEmployeeNameSnapshot",
                cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE TaskHistorySnapshots ADD COLUMN AssignedEmployeeNameSnapshot TEXT NULL;",
                cancellationToken);
        }

        if (!await ColumnExistsAsync(
                connection,
                "TaskHistorySnapshots",
                "CompletedByEmployeeId",
                cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync("""
                ALTER TABLE TaskHistorySnapshots
                ADD COLUMN CompletedByEmployeeId TEXT NULL
                    REFERENCES Employees (Id) ON DELETE RESTRICT;
                """, cancellationToken);
        }

        if (!await ColumnExistsAsync(
                connection,
                "TaskHistorySnapshots",
                "CompletedByEmployeeNameSnapshot",
                cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE TaskHistorySnapshots ADD COLUMN CompletedByEmployeeNameSnapshot TEXT NULL;",
                cancellationToken);
        }
    }

    private static async Task EnsureIndexesAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        // Together these cover employee lists filtered by organization and activity and sorted by
        // name, lookups of links by store, and the new employee columns. The unique index allows
        // only one link row per employee and store pair.
        string[] sql =
        [
            "CREATE INDEX IF NOT EXISTS IX_Employees_OrganizationId_IsActive_DisplayName "
            + "ON Employees (OrganizationId, IsActive, DisplayName);",
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_EmployeeStoreLocations_EmployeeId_StoreLocationId "
            + "ON EmployeeStoreLocations (EmployeeId, StoreLocationId);",
            "CREATE INDEX IF NOT EXISTS IX_EmployeeStoreLocations_OrganizationId_StoreLocationId "
            + "ON EmployeeStoreLocations (OrganizationId, StoreLocationId);",
            "CREATE INDEX IF NOT EXISTS IX_TaskDefinitions_AssignedEmployeeId "
            + "ON TaskDefinitions (AssignedEmployeeId);",
            "CREATE INDEX IF NOT EXISTS IX_TaskExecutions_CompletedByEmployeeId "
            + "ON TaskExecutions (CompletedByEmployeeId);",
            "CREATE INDEX IF NOT EXISTS IX_TaskHistorySnapshots_AssignedEmployeeId "
            + "ON TaskHistorySnapshots (AssignedEmployeeId);",
            "CREATE INDEX IF NOT EXISTS IX_TaskHistorySnapshots_CompletedByEmployeeId "
            + "ON TaskHistorySnapshots (CompletedByEmployeeId);"
        ];

        // Each statement is sent in its own call, in array order.
        foreach (var statement in sql)
            await db.Database.ExecuteSqlRawAsync(statement, cancellationToken);
    }

    private static async Task<bool> ColumnExistsAsync(
        System.Data.Common.DbConnection connection,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        // Remembers whether the caller already had the connection open, so that its state can be
        // put back afterwards.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await connection.OpenAsync(cancellationToken);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA table_info('{tableName}');";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Index 1 of the table_info row holds the column name. The comparison ignores
                // case, matching how SQLite treats identifiers.
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        finally
        {
            // Closes the connection only if this method opened it, which leaves an open connection
            // owned by EF as it was.
            if (!wasOpen)
                await connection.CloseAsync();
        }
    }
}
