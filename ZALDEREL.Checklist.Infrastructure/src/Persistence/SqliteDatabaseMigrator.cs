/*
 * Brings a SQLite database's schema from the version stored in its single-row SchemaVersion table
 * up to a configured target by running a contiguous chain of migration steps. The constructor
 * sorts the steps and requires exactly one step per version from v0 to the target. MigrateAsync
 * reads the current version and takes a pre-migration backup through SqliteDatabaseBackupService
 * when the database existed before. It then applies every pending step, with a version stamp after
 * each, inside one EF Core transaction, followed by foreign-key and integrity checks. On failure
 * it rolls back, restores the backup if there is one, appends an entry to migration-errors.log
 * beside the database and throws DatabaseMigrationException.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.Sqlite;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteDatabaseMigrator
{
    /// <summary>
    /// Normalized to a full path in the constructor. It is used both to read the version and to
    /// place the failure log.
    /// </summary>
    private readonly string _databasePath;
    private readonly int _targetVersion;
    private readonly IReadOnlyList<SqliteSchemaMigration> _migrations;
    private readonly Func<ChecklistDbContext> _contextFactory;
    private readonly SqliteDatabaseBackupService _backupService;
    private readonly TimeProvider _timeProvider;

    public SqliteDatabaseMigrator(
        string databasePath,
        int targetVersion,
        IEnumerable<SqliteSchemaMigration> migrations,
        Func<ChecklistDbContext> contextFactory,
        SqliteDatabaseBackupService backupService,
        TimeProvider? timeProvider = null
    )
    {
        _databasePath = Path.GetFullPath(databasePath);
        _targetVersion = targetVersion;
        // Sorted by FromVersion so that the list index matches the source version checked in
        // ValidateMigrationChain.
        _migrations = migrations.OrderBy(migration => migration.FromVersion).ToList();
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _backupService =
            backupService ?? throw new ArgumentNullException(nameof(backupService));
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Running the check here makes a broken chain fail at construction, before any database is
        // opened.
        ValidateMigrationChain();
    }

    /// <summary>
    /// ReadWrite mode without create means a missing file makes OpenAsync throw instead of creating
    /// an empty database.
    /// </summary>
    public async Task<int> GetCurrentVersionAsync(
        CancellationToken cancellationToken = default
    )
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken);

        await using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'SchemaVersion';";
        // No SchemaVersion table, no row with Id 1, or a NULL value all count as version 0.
        var tableExists = Convert.ToInt32(await tableCommand.ExecuteScalarAsync(
            cancellationToken
        )) > 0;
        if (!tableExists)
            return 0;

        await using var versionCommand = connection.CreateCommand();
        versionCommand.CommandText = "SELECT Version FROM SchemaVersion WHERE Id = 1;";
        var value = await versionCommand.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    public async Task MigrateAsync(
        bool databaseExisted,
        CancellationToken cancellationToken = default
    )
    {
        var sourceVersion = await GetCurrentVersionAsync(cancellationToken);
        // A database newer than this code supports is logged and rejected before any backup or
        // change. The log records rollbackSucceeded as false and no backup.
        if (sourceVersion > _targetVersion)
        {
            var unsupported = new InvalidOperationException(
                $"Версия базы данных {sourceVersion} новее поддерживаемой версии {_targetVersion}."
            );
            var log = await TryWriteFailureLogAsync(
                sourceVersion,
                _targetVersion,
                null,
                false,
                unsupported
            );
            throw new DatabaseMigrationException(
                unsupported.Message,
                sourceVersion,
                _targetVersion,
                null,
                false,
                log,
                unsupported
            );
        }
        if (sourceVersion == _targetVersion)
            return;

        // With the chain validated and sorted, this picks the steps from the current version
        // onward. For example, source 2 and target 5 give 2→3, 3→4 and 4→5.
        var pending = _migrations.Where(migration => migration.FromVersion >= sourceVersion)
            .ToList();
        ValidatePendingSequence(sourceVersion, pending);

        string? backupPath = null;
        // A failed backup aborts with DatabaseMigrationException before the transaction opens, so
        // the database is not modified.
        if (databaseExisted)
        {
            try
            {
                backupPath = await _backupService.CreateBeforeMigrationBackupAsync(
                    sourceVersion,
                    _targetVersion,
                    cancellationToken
                );
            }
            catch (Exception exception)
            {
                var log = await TryWriteFailureLogAsync(
                    sourceVersion,
                    _targetVersion,
                    null,
                    true,
                    exception
                );
                throw new DatabaseMigrationException(
                    "Не удалось создать резервную копию перед обновлением базы. Обновление не начато.",
                    sourceVersion,
                    _targetVersion,
                    null,
                    true,
                    log,
                    exception
                );
            }
        }

        Exception? migrationFailure = null;
        // All steps and their version stamps share this context and one transaction, so they
        // commit together or not at all.
        await using (var db = _contextFactory())
        {
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var migration in pending)
                {
                    await migration.ApplyAsync(db, cancellationToken);
                    await SetSchemaVersionAsync(
                        db,
                        migration.ToVersion,
                        _timeProvider.GetUtcNow().UtcDateTime,
                        cancellationToken
                    );
                }

                // Foreign-key and integrity checks run before commit, so a violation rolls back
                // every step.
                await ValidateDatabaseAsync(db, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                migrationFailure = exception;
                try
                {
                    // CancellationToken.None lets the rollback still run when the failure was
                    // itself a cancellation.
                    await transaction.RollbackAsync(CancellationToken.None);
                }
                catch (Exception rollbackException)
                {
                    // When rollback also fails, both exceptions are kept together in an
                    // AggregateException.
                    migrationFailure = new AggregateException(exception, rollbackException);
                }
            }
        }

        if (migrationFailure is null)
            return;

        // For a new database with no backup, the transaction rollback alone counts as recovery.
        // For an existing database, only a successful restore below sets this to true.
        var rollbackSucceeded = !databaseExisted;
        var failureToReport = migrationFailure;
        if (backupPath is not null)
        {
            try
            {
                // Drops pooled connections left by the context before the backup is copied back
                // over the database file.
                SqliteConnection.ClearAllPools();
                // The restore runs even after a rollback, returning the file to its exact
                // pre-migration copy. A failed restore joins the original failure in the report.
                await _backupService.RestoreFromBackupAsync(
                    backupPath,
                    CancellationToken.None
                );
                rollbackSucceeded = true;
            }
            catch (Exception restoreException)
            {
                rollbackSucceeded = false;
                failureToReport = new AggregateException(migrationFailure, restoreException);
            }
        }

        // A log write that fails yields a null path and never replaces the migration exception.
        var logPath = await TryWriteFailureLogAsync(
            sourceVersion,
            _targetVersion,
            backupPath,
            rollbackSucceeded,
            failureToReport
        );
        throw new DatabaseMigrationException(
            rollbackSucceeded
                ? "Не удалось обновить базу данных. Исходная база автоматически восстановлена."
                : "Не удалось обновить и автоматически восстановить базу данных. Работа приложения остановлена.",
            sourceVersion,
            _targetVersion,
            backupPath,
            rollbackSucceeded,
            logPath,
            failureToReport
        );
    }

    /// <summary>
    /// The count and the per-index check together demand exactly v0→v1 through
    /// v(target-1)→v(target). For target 3, only the list [0→1, 1→2, 2→3] passes; a gap, duplicate
    /// or extra step throws.
    /// </summary>
    private void ValidateMigrationChain()
    {
        if (_targetVersion < 1)
            throw new ArgumentOutOfRangeException(nameof(_targetVersion));
        if (_migrations.Count != _targetVersion)
        {
            throw new InvalidOperationException(
                $"Для схемы v{_targetVersion} требуется {_targetVersion} последовательных миграций от v0."
            );
        }

        for (var index = 0; index < _targetVersion; index++)
        {
            var migration = _migrations[index];
            if (migration.FromVersion != index || migration.ToVersion != index + 1)
            {
                throw new InvalidOperationException(
                    $"Нарушена цепочка миграций: ожидалась v{index} → v{index + 1}."
                );
            }
        }
    }

    private void ValidatePendingSequence(
        int sourceVersion,
        IReadOnlyList<SqliteSchemaMigration> pending
    )
    {
        // Walks the pending steps from the current version and requires each one to start where
        // the previous ended and the last to reach the target.
        var expected = sourceVersion;
        foreach (var migration in pending)
        {
            if (migration.FromVersion != expected)
            {
                throw new InvalidOperationException(
                    $"После v{expected} отсутствует обязательная промежуточная миграция."
                );
            }

            expected = migration.ToVersion;
        }

        if (expected != _targetVersion)
        {
            throw new InvalidOperationException(
                $"Цепочка миграций завершилась на v{expected}, ожидалась v{_targetVersion}."
            );
        }
    }

    /// <summary>
    /// Creating the table if it is missing lets the first step stamp a fresh database. The CHECK
    /// constraint limits the table to the single row Id 1, which the upsert updates in place.
    /// </summary>
    private static async Task SetSchemaVersionAsync(
        ChecklistDbContext db,
        int version,
        DateTime updatedAtUtc,
        CancellationToken cancellationToken
    )
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS SchemaVersion (
                Id INTEGER NOT NULL CONSTRAINT PK_SchemaVersion PRIMARY KEY,
                Version INTEGER NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT CK_SchemaVersion_SingleRow CHECK (Id = 1)
            );
            """,
            cancellationToken
        );

        // EF turns the interpolated values into SQL parameters instead of splicing them into the
        // statement text.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO SchemaVersion (Id, Version, UpdatedAtUtc)
            VALUES (1, {version}, {updatedAtUtc})
            ON CONFLICT(Id) DO UPDATE SET
                Version = excluded.Version,
                UpdatedAtUtc = excluded.UpdatedAtUtc;
            """,
            cancellationToken
        );
    }

    private static async Task ValidateDatabaseAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken
    )
    {
        var connection = db.Database.GetDbConnection();

        await using (var foreignKeyCommand = connection.CreateCommand())
        {
            // Commands created on the raw connection do not join EF's transaction by themselves;
            // setting it here runs the check inside the open migration transaction.
            foreignKeyCommand.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            foreignKeyCommand.CommandText = "PRAGMA foreign_key_check;";
            await using var reader = await foreignKeyCommand.ExecuteReaderAsync(cancellationToken);
            // foreign_key_check returns one row per violation with the table name in the first
            // column, so any row at all fails validation.
            if (await reader.ReadAsync(cancellationToken))
            {
                throw new InvalidDataException(
                    $"Нарушена внешняя связь в таблице {reader.GetString(0)}."
                );
            }
        }

        await using var integrityCommand = connection.CreateCommand();
        integrityCommand.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        integrityCommand.CommandText = "PRAGMA integrity_check;";
        // Only a first value of "ok" passes. Any other text is included in the exception message,
        // and a null result shows "нет результата".
        var result = Convert.ToString(await integrityCommand.ExecuteScalarAsync(cancellationToken));
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Проверка целостности SQLite завершилась ошибкой: {result ?? "нет результата"}."
            );
        }
    }

    private async Task<string?> TryWriteFailureLogAsync(
        int sourceVersion,
        int targetVersion,
        string? backupPath,
        bool rollbackSucceeded,
        Exception exception
    )
    {
        // Without a directory for the database there is nowhere to put the log, and null is
        // returned.
        var directoryPath = Path.GetDirectoryName(_databasePath);
        if (directoryPath is null)
            return null;

        var logPath = Path.Combine(directoryPath, "migration-errors.log");
        // Each entry starts with a "---" line and records the versions, the backup path or
        // "not-created", the recovery outcome and the full exception text.
        var entry = new StringBuilder()
            .AppendLine("---")
            .AppendLine($"TimestampUtc: {_timeProvider.GetUtcNow():O}")
            .AppendLine($"Database: {_databasePath}")
            .AppendLine($"Migration: v{sourceVersion} -> v{targetVersion}")
            .AppendLine($"Backup: {backupPath ?? "not-created"}")
            .AppendLine($"RollbackSucceeded: {rollbackSucceeded}")
            .AppendLine($"Error: {exception}")
            .ToString();

        try
        {
            Directory.CreateDirectory(directoryPath);
            // CancellationToken.None keeps the diagnostic write from being skipped when the
            // failure came from cancellation. Entries are appended, so earlier failures stay in
            // the file.
            await File.AppendAllTextAsync(logPath, entry, Encoding.UTF8, CancellationToken.None);
            return logPath;
        }
        catch
        {
            // Не маскируем исходную причину отказом диагностической записи.
            return null;
        }
    }
}
