using Microsoft.EntityFrameworkCore;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

/// <summary>
/// Миграция 8→9: задел под структурированные типы вопросов.
/// Новые колонки TaskDefinitions и TaskHistorySnapshots получают целевые значения по умолчанию,
/// ответные колонки TaskExecutions остаются nullable: старые результаты без ответа сохраняются.
/// </summary>
internal static class Migration_8_to_9
{
    public static SqliteSchemaMigration Definition { get; } = new(
        8,
        9,
        ApplyAsync);

    private static async Task ApplyAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();

        // Both tables receive the same six columns.
        foreach (var table in new[] { "TaskDefinitions", "TaskHistorySnapshots" })
        {
            // SQLite needs a default to add a NOT NULL column, so existing rows read 1 or 2000.
            // The CHECK keeps TextMaxLength between 1 and 4000.
            foreach (var (column, definition) in new[]
            {
                ("MetricUnit", "TEXT NULL"),
                ("NumberAllowsFraction", "INTEGER NOT NULL DEFAULT 1"),
                ("NumberMinimum", "TEXT NULL"),
                ("NumberMaximum", "TEXT NULL"),
                ("AnswerRequired", "INTEGER NOT NULL DEFAULT 1"),
                ("TextMaxLength", "INTEGER NOT NULL DEFAULT 2000 CHECK (TextMaxLength >= 1 AND TextMaxLength <= 4000)")
            })
            {
                await AddColumnIfMissingAsync(db, connection, table, column, definition, cancellationToken);
            }
        }

        // These answer columns are nullable without a default, so existing execution rows get
        // NULL.
        await AddColumnIfMissingAsync(db, connection, "TaskExecutions", "NumberAnswer", "TEXT NULL", cancellationToken);
        await AddColumnIfMissingAsync(db, connection, "TaskExecutions", "TextAnswer", "TEXT NULL", cancellationToken);
    }

    private static async Task AddColumnIfMissingAsync(
        ChecklistDbContext db,
        System.Data.Common.DbConnection connection,
        string table,
        string column,
        string definition,
        CancellationToken cancellationToken)
    {
        // A missing table means nothing is added and no error is raised.
        if (await TableExistsAsync(connection, table, cancellationToken) &&
            !await ColumnExistsAsync(connection, table, column, cancellationToken))
        {
            // The table, column and definition are written into the SQL text, not bound as
            // parameters. They come only from the literals in ApplyAsync.
            var sql = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
            await db.Database.ExecuteSqlRawAsync(sql, cancellationToken);
        }
    }

    private static async Task<bool> TableExistsAsync(
        System.Data.Common.DbConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        // Remembers the starting state so the finally block closes only a connection this method
        // opened and leaves an already open one open.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name;";
            var p = command.CreateParameter();
            p.ParameterName = "$name";
            p.Value = table;
            command.Parameters.Add(p);

            var scalar = await command.ExecuteScalarAsync(cancellationToken);
            // COUNT(*) arrives as a boxed integer; any value above zero means the table exists.
            return Convert.ToInt64(scalar) > 0;
        }
        finally
        {
            if (!wasOpen)
            {
                await connection.CloseAsync();
            }
        }
    }

    private static async Task<bool> ColumnExistsAsync(
        System.Data.Common.DbConnection connection,
        string table,
        string column,
        CancellationToken cancellationToken)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using var command = connection.CreateCommand();
            // The table name is placed in single quotes in the text. Each result row describes one
            // column, with its name at ordinal 1.
            command.CommandText = $"PRAGMA table_info('{table}');";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var name = reader.GetString(1);
                // The comparison ignores case, so an existing column named metricunit counts as
                // MetricUnit.
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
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
