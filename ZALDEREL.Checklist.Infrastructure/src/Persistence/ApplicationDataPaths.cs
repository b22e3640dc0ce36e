/*
 * Resolves where the application keeps its data on disk. It picks one root directory, either from
 * an environment-variable override or from the per-user local application data folder, and places
 * fixed names for the database, settings, backups, secure files, logs, brand cache and migration
 * log beneath it. Every derived path recomputes the root on each access, so a change to the
 * override variable takes effect on the next read.
 */
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public static class ApplicationDataPaths
{
    public const string SettingsFileName = "appsettings.json";
    public const string BackupsFolderName = "Backups";
    public const string SecureFolderName = "Secure";
    public const string LogsFolderName = "Logs";
    public const string BrandCacheFolderName = "BrandCache";
    public const string MigrationLogFileName = "migration-errors.log";

    public static string ApplicationDataFolderName => BuildProfile.DataFolderName;

    public static string DataDirectoryOverrideEnvironmentVariable => ProductProfiles.Current.DataDirectoryVariable;

    public static string DatabaseFileName => ProductProfiles.Current.DatabaseFile;

    public static string DataDirectoryPath
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable(DataDirectoryOverrideEnvironmentVariable);
            var defaultDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationDataFolderName);

            if (BuildProfile.IsUat)
            {
                var testDirectory = string.IsNullOrWhiteSpace(overridePath)
                    ? Path.Combine(defaultDirectory, "Store")
                    : Path.GetFullPath(overridePath);
                if (!testDirectory.StartsWith(defaultDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("TEST-сборка может использовать только отдельную тестовую папку данных.");
                }

                return testDirectory;
            }

            // Outside UAT any override is accepted and made absolute, and a blank or whitespace
            // value counts as unset.
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                return Path.GetFullPath(overridePath);
            }

            return defaultDirectory;
        }
    }

    public static string DatabasePath => Path.Combine(DataDirectoryPath, DatabaseFileName);
    public static string SettingsPath => Path.Combine(DataDirectoryPath, SettingsFileName);
    public static string BackupsDirectoryPath => Path.Combine(DataDirectoryPath, BackupsFolderName);
    public static string SecureDirectoryPath => Path.Combine(DataDirectoryPath, SecureFolderName);
    public static string LogsDirectoryPath => Path.Combine(DataDirectoryPath, LogsFolderName);
    public static string BrandCacheDirectoryPath => Path.Combine(DataDirectoryPath, BrandCacheFolderName);
    public static string MigrationLogPath => Path.Combine(DataDirectoryPath, MigrationLogFileName);
}
