/*
 * Copies the SQLite database into a backups directory and puts such a copy back in place of the
 * live database. Every public operation waits on one shared semaphore, so on a single instance a
 * daily, manual or pre-migration copy never overlaps a restore. Copies go through the SQLite
 * online backup API on unpooled connections. Daily copies are named by local date, at most one per
 * day, and are rotated after each call, while timestamped copies get a numeric suffix on a name
 * clash. A restore checks the backup's integrity, stages it beside the database, clears connection
 * pools and sidecar files, swaps the file in and checks it again.
 */
using Microsoft.Data.Sqlite;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteDatabaseBackupService : IDatabaseBackupService
{
    /// <summary>
    /// Number of newest date-named daily copies that RotateDailyBackups keeps. Manual and
    /// pre-migration copies carry a time and suffix in their names, so they never match the daily
    /// pattern and are never counted or deleted here.
    /// </summary>
    public const int DailyBackupRetentionCount = 14;

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Single-permit async lock used by the daily, timestamped and restore paths. It only orders
    /// calls made on this instance; another instance or process is not blocked by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SqliteDatabaseBackupService(
        string? databasePath = null,
        string? backupsDirectoryPath = null,
        TimeProvider? timeProvider = null
    )
    {
        DatabasePath = databasePath ?? ApplicationDataPaths.DatabasePath;
        // With no directory given, backups go to a "Backups" folder next to the database file. If
        // the database path has no directory part, the constructor throws.
        BackupsDirectoryPath =
            backupsDirectoryPath
            ?? Path.Combine(
                Path.GetDirectoryName(DatabasePath)
                    ?? throw new InvalidOperationException(
                        "Не удалось определить каталог базы данных."
                    ),
                "Backups"
            );
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string DatabasePath { get; }

    public string BackupsDirectoryPath { get; }

    /// <summary>
    /// Returns the new file's path, or null when today's copy already existed. Rotation runs in
    /// both cases, so a second call on the same day only prunes old copies.
    /// </summary>
    public async Task<string?> CreateDailyBackupAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureSourceExists();
            Directory.CreateDirectory(BackupsDirectoryPath);

            // The injected clock's local calendar date picks the file name, so the daily file
            // changes at local midnight rather than UTC midnight.
            var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
            var targetPath = Path.Combine(
                BackupsDirectoryPath,
                $"zalderel-checklist_{today:yyyy-MM-dd}.db"
            );
            string? createdPath = null;
            if (!File.Exists(targetPath))
            {
                await CopyDatabaseAsync(targetPath, cancellationToken);
                createdPath = targetPath;
            }

            RotateDailyBackups();
            return createdPath;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shares the timestamped path with pre-migration copies; only the "manual" suffix differs.
    /// </summary>
    public Task<string> CreateManualBackupAsync(CancellationToken cancellationToken = default) =>
        CreateTimestampedBackupAsync("manual", cancellationToken);

    public Task<string> CreateBeforeMigrationBackupAsync(
        int sourceVersion,
        int targetVersion,
        CancellationToken cancellationToken = default
    )
    {
        // The source version must be zero or more and the target must be strictly higher. For
        // example, 2 and 3 give the suffix before_migration_v2_to_v3, while 3 and 3 throw for
        // targetVersion.
        if (sourceVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(sourceVersion));
        if (targetVersion <= sourceVersion)
            throw new ArgumentOutOfRangeException(nameof(targetVersion));

        return CreateTimestampedBackupAsync(
            $"before_migration_v{sourceVersion}_to_v{targetVersion}",
            cancellationToken
        );
    }

    /// <summary>
    /// Replaces the live database file with a copy of the given backup. The backup file itself is
    /// left in place and can be reused.
    /// </summary>
    public async Task RestoreFromBackupAsync(
        string backupPath,
        CancellationToken cancellationToken = default
    )
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var fullBackupPath = Path.GetFullPath(backupPath);
            if (!File.Exists(fullBackupPath))
            {
                throw new FileNotFoundException(
                    "Резервная копия миграции не найдена.",
                    fullBackupPath
                );
            }
            // The backup is checked before the live database is touched, so a corrupt or missing
            // backup leaves the current file unchanged.
            if (!await HasValidIntegrityAsync(fullBackupPath, cancellationToken))
            {
                throw new InvalidDataException("Резервная копия миграции повреждена.");
            }

            var directoryPath =
                Path.GetDirectoryName(DatabasePath)
                ?? throw new InvalidOperationException(
                    "Не удалось определить папку базы данных."
                );
            Directory.CreateDirectory(directoryPath);
            // The staging file sits in the database's own directory, with a leading dot and a GUID
            // in "N" format, so the later Replace or Move stays within one directory and cannot
            // clash with an earlier attempt.
            var restorePath = Path.Combine(
                directoryPath,
                $".{Path.GetFileName(DatabasePath)}.restore-{Guid.NewGuid():N}.tmp"
            );
            try
            {
                File.Copy(fullBackupPath, restorePath, overwrite: true);

                // SQLite на Windows не даёт удалить/заменить файл, пока он открыт в пуле.
                SqliteConnection.ClearAllPools();
                // Removes the -wal and -shm files of the database being replaced, so a leftover
                // write-ahead log is not combined with the restored file when it is next opened.
                DeleteSidecarFiles();
                // File.Replace needs an existing destination, so Move is used when no database
                // file exists yet.
                if (File.Exists(DatabasePath))
                {
                    File.Replace(
                        restorePath,
                        DatabasePath,
                        destinationBackupFileName: null,
                        ignoreMetadataErrors: true
                    );
                }
                else
                    File.Move(restorePath, DatabasePath);

                // The restored file is checked again in its final place. On failure the exception
                // propagates and the restored file stays where it is.
                if (!await HasValidIntegrityAsync(DatabasePath, cancellationToken))
                {
                    throw new InvalidDataException(
                        "Восстановленная база данных не прошла проверку целостности."
                    );
                }
            }
            finally
            {
                // After a successful Replace or Move the staging file no longer exists. This check
                // only removes it when the swap did not happen.
                if (File.Exists(restorePath))
                    File.Delete(restorePath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The name has local time to the second plus the suffix. Two calls within the same second get
    /// distinct files because GetUniquePath adds _2, _3 and so on.
    /// </summary>
    private async Task<string> CreateTimestampedBackupAsync(
        string suffix,
        CancellationToken cancellationToken
    )
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureSourceExists();
            Directory.CreateDirectory(BackupsDirectoryPath);
            var now = _timeProvider.GetLocalNow();
            var baseName = $"zalderel-checklist_{now:yyyy-MM-dd_HHmmss}_{suffix}";
            var targetPath = GetUniquePath(baseName);
            await CopyDatabaseAsync(targetPath, cancellationToken);
            return targetPath;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uses SQLite's online backup from a read-only source connection into a new target file.
    /// Pooling is off on both sides, so no handle stays open once the connections are disposed.
    /// </summary>
    private async Task CopyDatabaseAsync(string targetPath, CancellationToken cancellationToken)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        var targetBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = targetPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };

        try
        {
            await using var source = new SqliteConnection(sourceBuilder.ToString());
            await using var destination = new SqliteConnection(targetBuilder.ToString());
            await source.OpenAsync(cancellationToken);
            await destination.OpenAsync(cancellationToken);

            source.BackupDatabase(destination);
        }
        catch
        {
            // The using declarations belong to the try block, so both connections are already
            // disposed when this runs. That lets the partially written target be deleted before
            // the exception is rethrown.
            if (File.Exists(targetPath))
                File.Delete(targetPath);
            throw;
        }
    }

    private static async Task<bool> HasValidIntegrityAsync(
        string databasePath,
        CancellationToken cancellationToken
    )
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken));
        return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
    }

    private void DeleteSidecarFiles()
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecarPath = DatabasePath + suffix;
            if (File.Exists(sidecarPath))
                File.Delete(sidecarPath);
        }
    }

    private void RotateDailyBackups()
    {
        // The wildcard pattern narrows the listing, and TryParseDailyBackupDate drops names that
        // are not real dates. The newest dates come first and the first 14 are kept, so with 16
        // daily files the two oldest are deleted. ToList finishes the directory scan before any
        // file is deleted.
        var obsolete = Directory
            .EnumerateFiles(
                BackupsDirectoryPath,
                "zalderel-checklist_????-??-??.db",
                SearchOption.TopDirectoryOnly
            )
            .Select(path => new { Path = path, Date = TryParseDailyBackupDate(path) })
            .Where(item => item.Date.HasValue)
            .OrderByDescending(item => item.Date)
            .ToList()
            .Skip(DailyBackupRetentionCount);

        foreach (var item in obsolete)
            File.Delete(item.Path);
    }

    /// <summary>
    /// The exact length check accepts only the 19-character prefix followed by a 10-character date.
    /// A name with any extra suffix, such as "_2", returns null.
    /// </summary>
    private static DateOnly? TryParseDailyBackupDate(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        const string prefix = "zalderel-checklist_";
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal) || fileName.Length != prefix.Length + 10)
            return null;
        return DateOnly.TryParseExact(
            fileName[prefix.Length..],
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var date
        )
            ? date
            : null;
    }

    /// <summary>
    /// Tries baseName.db first, then baseName_2.db, baseName_3.db and so on, and returns the first
    /// path that does not exist yet.
    /// </summary>
    private string GetUniquePath(string baseName)
    {
        var path = Path.Combine(BackupsDirectoryPath, baseName + ".db");
        var index = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(BackupsDirectoryPath, $"{baseName}_{index}.db");
            index++;
        }

        return path;
    }

    /// <summary>
    /// Called before any copy is made, so a missing database raises FileNotFoundException instead
    /// of producing an empty backup.
    /// </summary>
    private void EnsureSourceExists()
    {
        if (!File.Exists(DatabasePath))
            throw new FileNotFoundException("Файл базы данных не найден.", DatabasePath);
    }
}
