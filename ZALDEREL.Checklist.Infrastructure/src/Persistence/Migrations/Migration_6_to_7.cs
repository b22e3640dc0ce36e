using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>Шаг 6→7: смещение offset к истинному UTC-инстанту.</summary>
internal static class Migration_6_to_7
{
    public static SqliteSchemaMigration Definition { get; } = new(
        fromVersion: 6,
        toVersion: 7,
        applyAsync: ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();

        // The table check comes first because table_info on a missing table returns no rows, which
        // would report the column as absent and lead to an ALTER against a nonexistent table.
        if (await TableExistsAsync(connection, "TaskExecutions", cancellationToken)
            && !await ColumnExistsAsync(
                connection,
                "TaskExecutions",
                "CompletedAtUtcOffsetMinutes",
                cancellationToken))
        {
            // The column is nullable with no default, so rows written before this step keep a NULL
            // offset.
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE TaskExecutions ADD COLUMN CompletedAtUtcOffsetMinutes INTEGER NULL;",
                cancellationToken);
        }

        if (await TableExistsAsync(connection, "TemperatureHumidityReadings", cancellationToken)
            && !await ColumnExistsAsync(
                connection,
                "TemperatureHumidityReadings",
                "RecordedAtUtcOffsetMinutes",
                cancellationToken))
        {
            await db.Database.ExecuteSqlRawAsync(
                "ALTER TABLE TemperatureHumidityReadings ADD COLUMN RecordedAtUtcOffsetMinutes INTEGER NULL;",
                cancellationToken);
        }

        // Runs whenever the table exists, even if the column was already there, so the index is
        // rebuilt on every pass of this step.
        if (await TableExistsAsync(connection, "TemperatureHumidityReadings", cancellationToken))
        {
            // The DROP comes first because CREATE INDEX IF NOT EXISTS alone would keep any
            // existing index with this name, whatever its columns. Dropping it guarantees the
            // index covers exactly (TaskDefinitionId, WorkDate).
            await db.Database.ExecuteSqlRawAsync($"""
                DROP INDEX IF EXISTS IX_TemperatureHumidityReadings_TaskDefinitionId_WorkDate;
                CREATE INDEX IF NOT EXISTS IX_TemperatureHumidityReadings_TaskDefinitionId_WorkDate
                    ON TemperatureHumidityReadings (TaskDefinitionId, WorkDate);
                """, cancellationToken);
        }
    }

    /// <summary>
    /// Counts sqlite_master rows of type 'table' with this name, passing the name as a bound $name
    /// parameter. Any count above zero means the table exists.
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
            // ExecuteScalarAsync returns an object, so Convert.ToInt64 turns SQLite's integer
            // count into a number that can be compared.
            return Convert.ToInt64(result) > 0;
        }
        finally
        {
            if (!wasOpen)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Matches table_info column names without regard to case. The connection is opened and later
    /// closed only if the caller had left it closed.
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
