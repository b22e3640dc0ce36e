/*
 * Wraps the underlying failure as the inner exception and keeps the source and target schema
 * versions, the backup and log paths and whether rollback succeeded as read-only properties, so
 * whoever catches it can report or recover.
 */
namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class DatabaseMigrationException : Exception
{
    public DatabaseMigrationException(
        string message,
        int sourceVersion,
        int targetVersion,
        string backupPath,
        bool rollbackSucceeded,
        string logPath,
        Exception innerException)
        : base(message, innerException)
    {
        SourceVersion = sourceVersion;
        TargetVersion = targetVersion;
        BackupPath = backupPath;
        RollbackSucceeded = rollbackSucceeded;
        LogPath = logPath;
    }

    public int SourceVersion { get; }

    public int TargetVersion { get; }

    public string BackupPath { get; }

    public bool RollbackSucceeded { get; }

    public string LogPath { get; }
}
