/*
 * Prepares the SQLite database at startup in a fixed order. First it creates the schema when the
 * file is missing or empty, then it runs the versioned migrator up to the target version. When
 * online authentication is required, it then checks that the current store location exists and is
 * active, and seeds that location's tasks and daily rules if it has none. In offline mode, the
 * last step instead backfills history snapshots from existing facts. An exception in any step
 * stops the steps after it.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Infrastructure.Persistence.Migrations;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteApplicationDatabaseInitializer : IApplicationDatabaseInitializer
{
    private readonly SqliteChecklistDatabase _database;
    private readonly SqliteTaskHistorySnapshotRepository _historySnapshots;
    private readonly ICurrentLocationContext _currentLocation;
    private readonly ZALDEREL.Checklist.Application.Models.ClientRuntimeOptions _runtimeOptions;

    public SqliteApplicationDatabaseInitializer(
        SqliteChecklistDatabase database,
        SqliteTaskHistorySnapshotRepository historySnapshots,
        ICurrentLocationContext currentLocation,
        ZALDEREL.Checklist.Application.Models.ClientRuntimeOptions runtimeOptions)
    {
        _database = database;
        _historySnapshots = historySnapshots;
        _currentLocation = currentLocation;
        _runtimeOptions = runtimeOptions;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A zero-length file is treated like no file and goes through EnsureCreatedAsync. The flag
        // is computed before creation and passed to MigrateAsync, so the migrator learns whether
        // the database existed beforehand.
        var databaseExists = File.Exists(_database.DatabasePath) &&
                             new FileInfo(_database.DatabasePath).Length > 0;

        if (!databaseExists)
        {
            await using var context = _database.CreateContext();
            await context.Database.EnsureCreatedAsync(cancellationToken);
        }

        // Steps are listed in version order, one per step. Adding a step means raising
        // targetVersion to its target.
        await new SqliteDatabaseMigrator(
            _database.DatabasePath,
            targetVersion: 9,
            [
                Migration_0_to_1.Definition,
                Migration_1_to_2.Definition,
                Migration_2_to_3.Definition,
                Migration_3_to_4.Definition,
                Migration_4_to_5.Definition,
                Migration_5_to_6.Definition,
                Migration_6_to_7.Definition,
                Migration_7_to_8.Definition,
                Migration_8_to_9.Definition
            ],
            _database.CreateContext,
            _database.CreateBackupService(),
            _database.TimeProvider).MigrateAsync(databaseExists, cancellationToken);

        await using (var context = _database.CreateContext())
        {
            // In online mode the configured location must exist and be active before anything is
            // seeded for it; otherwise startup fails here.
            if (_runtimeOptions.OnlineAuthenticationRequired && !await context.StoreLocations.AnyAsync(
                location => location.Id == _currentLocation.LocationId && location.IsActive,
                cancellationToken))
            {
                throw new InvalidOperationException(
                    "Текущая торговая точка не найдена или отключена.");
            }

            // Seeding runs only when the location has no task definitions at all, so it happens
            // once per location and never tops up a partial catalog.
            if (_runtimeOptions.OnlineAuthenticationRequired && !await context.TaskDefinitions.AnyAsync(
                task => task.StoreLocationId == _currentLocation.LocationId,
                cancellationToken))
            {
                var tasks = InitialTaskCatalog.Create();
                foreach (var task in tasks)
                {
                    // The catalog is built with an empty location ID, so each item is assigned the
                    // current location before insert.
                    task.StoreLocationId = _currentLocation.LocationId;
                }

                await context.TaskDefinitions.AddRangeAsync(
                    tasks,
                    cancellationToken);
                await context.SaveChangesAsync(cancellationToken);
            }

            if (_runtimeOptions.OnlineAuthenticationRequired && !await context.DailyRules.AnyAsync(
                rule => rule.StoreLocationId == _currentLocation.LocationId,
                cancellationToken))
            {
                var rules = InitialDailyRuleCatalog.Create();
                foreach (var rule in rules)
                {
                    rule.StoreLocationId = _currentLocation.LocationId;
                }

                await context.DailyRules.AddRangeAsync(
                    rules,
                    cancellationToken);
                // This is saved separately from the tasks, so if it fails the tasks stay seeded
                // and the rules are seeded on the next start.
                await context.SaveChangesAsync(cancellationToken);
            }
        }

        if (!_runtimeOptions.OnlineAuthenticationRequired)
        {
            // Offline installs skip the seeding above; instead, once migration is done, existing
            // facts are backfilled into history snapshots.
            await _historySnapshots.BackfillExistingFactsAsync(cancellationToken);
        }
    }
}
