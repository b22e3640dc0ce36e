/*
 * Resolves an absolute SQLite database path, defaulting to ApplicationDataPaths.DatabasePath,
 * creates its folder, and builds one set of context options that every later context reuses;
 * backup services get the same path and clock.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteChecklistDatabase
{
    private readonly DbContextOptions<ChecklistDbContext> _options;

    public SqliteChecklistDatabase(string? databasePath = null, TimeProvider? timeProvider = null)
    {
        DatabasePath = Path.GetFullPath(databasePath ?? ApplicationDataPaths.DatabasePath);
        TimeProvider = timeProvider ?? TimeProvider.System;
        // SQLite can create the file but not missing folders, so the folder is created first;
        // GetDirectoryName gives null for a root path, hence the throw.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)
            ?? throw new InvalidOperationException("Не удалось определить папку базы данных."));

        // SQLite leaves foreign key checks off unless each connection asks, so ForeignKeys is set
        // here.
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        };

        _options = new DbContextOptionsBuilder<ChecklistDbContext>()
            .UseSqlite(connectionStringBuilder.ToString())
            .Options;
    }

    public string DatabasePath { get; }

    internal TimeProvider TimeProvider { get; }

    /// <summary>
    /// Each call returns a new context that the caller must dispose.
    /// </summary>
    internal ChecklistDbContext CreateContext()
    {
        return new ChecklistDbContext(_options);
    }

    internal SqliteDatabaseBackupService CreateBackupService()
    {
        return new SqliteDatabaseBackupService(DatabasePath, timeProvider: TimeProvider);
    }
}
