/*
 * Adds a MonthlyWindowDays column to TaskDefinitions and TaskHistorySnapshots, moving the schema
 * from version 7 to 8. ApplyAsync calls the same guarded helper once for each table. The helper
 * skips a table that is missing or already has the column, so the step runs cleanly on partial or
 * repeated upgrades.
 */
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>
/// Шаг 7→8: срок уборки в текущем месяце (<c>MonthlyWindowDays</c>) для регламентов и
/// их снимков в истории.
/// </summary>
internal static class Migration_7_to_8
{
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 7,
        toVersion: 8,
        applyAsync: ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();
        // The two tables are handled independently. If one is missing or already migrated, the
        // other is still processed.
        await AddColumnIfMissingAsync(db, connection, "TaskDefinitions", cancellationToken);
        await AddColumnIfMissingAsync(db, connection, "TaskHistorySnapshots", cancellationToken);
    }

    private static async Task AddColumnIfMissingAsync(
        ChecklistDbContext db,
        DbConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        // The table check must come first, since the column check reports false for a missing
        // table and the ALTER would then fail.
        if (!await TableExistsAsync(connection, table, cancellationToken)) return;
        if (await ColumnExistsAsync(connection, table, "MonthlyWindowDays", cancellationToken)) return;

        // Existing rows get 1, the lowest allowed value. The CHECK rejects anything outside 1–28,
        // so 0 or 29 fails on insert or update. The table name is placed straight into the SQL
        // text, so only the two names passed in ApplyAsync reach it.
        await db.Database.ExecuteSqlRawAsync(
            $"ALTER TABLE {table} ADD COLUMN MonthlyWindowDays INTEGER NOT NULL DEFAULT 1 "
            + "CHECK (MonthlyWindowDays >= 1 "
            + "AND MonthlyWindowDays <= 28);",
            cancellationToken);
    }

    /// <summary>
    /// Looks the table up in sqlite_master with a bound $name parameter and treats a count above
    /// zero as present. It restores the connection's original open or closed state.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        DbConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await connection.OpenAsync(cancellationToken);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name;";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "$name";
            parameter.Value = table;
            command.Parameters.Add(parameter);

            var result = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt64(result) > 0;
        }
        finally
        {
            if (!wasOpen)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Scans table_info rows for a name equal to the column, ignoring case. The connection is
    /// opened and closed only when the caller had left it closed.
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
