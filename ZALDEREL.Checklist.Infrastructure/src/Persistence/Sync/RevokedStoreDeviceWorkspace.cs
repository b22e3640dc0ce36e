/*
 * Archives and then deletes every locally stored row for a store location once its device binding
 * is confirmed revoked. Inside one transaction, it stops if another device has outbox rows at the
 * location. Otherwise it loads the location's task definitions and their dependent rows, writes
 * them to a JSON archive through a temp file, and then removes them, dependents first. If writing
 * the archive throws, nothing is deleted.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using System.Text.Json;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

public sealed class RevokedStoreDeviceWorkspace(SqliteChecklistDatabase database) : IRevokedStoreDeviceWorkspace
{
    public async Task RetireAsync(StoreDeviceBinding binding, CancellationToken cancellationToken)
    {
        // Revocation counts as confirmed only when the revoked flag is set and no offline grant
        // remains; otherwise nothing is opened or touched.
        if (!binding.IsRevoked || binding.OfflineGrant is not null)
        {
            throw new InvalidOperationException("Confirmed revocation required.");
        }

        await using var db = database.CreateContext();
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var location = binding.StoreLocationId;
        // Any outbox row at this location from a different device aborts before anything is
        // archived or deleted.
        var otherDeviceOwnsOperations = await db.StoreSyncOutbox.AnyAsync(
            x => x.StoreLocationId == location && x.StoreDeviceId != binding.StoreDeviceId,
            cancellationToken);
        if (otherDeviceOwnsOperations)
        {
            throw new InvalidOperationException("Another device owns local operations.");
        }

        var tasks = await db.TaskDefinitions.Where(x => x.StoreLocationId == location).ToListAsync(cancellationToken);
        // Executions, readings and history link to the location only through their task definition
        // ids, so they are selected by those ids.
        var taskIds = tasks.Select(x => x.Id).ToArray();
        var executions = await db.TaskExecutions.Where(x => taskIds.Contains(x.TaskDefinitionId)).ToListAsync(cancellationToken);
        var readings = await db.TemperatureHumidityReadings.Where(x => taskIds.Contains(x.TaskDefinitionId)).ToListAsync(cancellationToken);
        var history = await db.TaskHistorySnapshots.Where(x => taskIds.Contains(x.TaskDefinitionId)).ToListAsync(cancellationToken);
        var rules = await db.DailyRules.Where(x => x.StoreLocationId == location).ToListAsync(cancellationToken);
        var settings = await db.StoreSettings.Where(x => x.StoreLocationId == location).ToListAsync(cancellationToken);
        var operations = await db.StoreSyncOutbox.Where(x => x.StoreLocationId == location && x.StoreDeviceId == binding.StoreDeviceId).ToListAsync(cancellationToken);
        var sync = await db.ServerSyncRecords.Where(x => x.StoreLocationId == location).ToListAsync(cancellationToken);
        var bootstrap = await db.StoreBootstrapStates.Where(x => x.StoreLocationId == location).ToListAsync(cancellationToken);
        // With nothing to archive, the empty transaction is committed and no file is created, as
        // on a repeated call after a successful retirement.
        if (tasks.Count + rules.Count + bootstrap.Count + operations.Count + executions.Count + readings.Count + history.Count + settings.Count + sync.Count == 0)
        {
            await tx.CommitAsync(cancellationToken);
            return;
        }

        // The archive goes in a RetiredDevices folder beside the database file and is named by the
        // device id in "N" format, so retiring the same device again replaces it.
        var directory = Path.Combine(Path.GetDirectoryName(database.DatabasePath)!, "RetiredDevices");
        Directory.CreateDirectory(directory);
        var archive = Path.Combine(directory, binding.StoreDeviceId.ToString("N") + ".json");
        // The random suffix and FileMode.CreateNew keep concurrent writers on separate temp files,
        // and the finally block removes the temp if serialization or the move fails.
        var temp = archive + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, new
                {
                    version = 1,
                    binding.StoreDeviceId,
                    binding.StoreLocationId,
                    tasks,
                    executions,
                    readings,
                    history,
                    rules,
                    settings,
                    operations,
                    sync,
                    bootstrap
                }, cancellationToken: cancellationToken);
                await output.FlushAsync(cancellationToken);
                // Flush(true) pushes the bytes to disk before the rename, so the archive path
                // receives only a fully written file.
                output.Flush(true);
            }

            File.Move(temp, archive, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }

        // Dependent rows are saved first, and task definitions are removed in a second SaveChanges
        // afterwards.
        db.StoreSyncOutbox.RemoveRange(operations);
        db.TaskExecutions.RemoveRange(executions);
        db.TemperatureHumidityReadings.RemoveRange(readings);
        db.TaskHistorySnapshots.RemoveRange(history);
        db.DailyRules.RemoveRange(rules);
        db.StoreSettings.RemoveRange(settings);
        db.ServerSyncRecords.RemoveRange(sync);
        db.StoreBootstrapStates.RemoveRange(bootstrap);
        await db.SaveChangesAsync(cancellationToken);
        db.TaskDefinitions.RemoveRange(tasks);
        await db.SaveChangesAsync(cancellationToken);
        // Both saves become permanent together here; if either throws, the uncommitted transaction
        // is rolled back on disposal, while the archive file stays.
        await tx.CommitAsync(cancellationToken);
    }
}
