using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

/// <summary>
/// Queues a store device's local change in the same context as the change itself, so both are
/// saved together or not at all. Other sessions, and no session, queue nothing: owners push their
/// edits directly and an offline client has no server.
/// </summary>
internal static class SqliteStoreSyncOutboxSupport
{
    /// <summary>
    /// A full snapshot of the definition. The day of week goes as its int value, or null when none
    /// is set.
    /// </summary>
    public static Task EnqueueTaskDefinitionAsync(ChecklistDbContext db, IOnlineSessionContext? session, TaskDefinition task, CancellationToken cancellationToken) =>
        EnqueueAsync(db, session, StoreSyncMutationType.UpsertTaskDefinition, ServerSyncEntityType.TaskDefinition, task.Id,
            new TaskDefinitionMutationDto(task.Id, task.AssignedEmployeeId, task.Name, task.Description!, task.IsActive, task.DisplayOrder,
                (int)task.DayBlock, (int)task.ExecutionType, (int)task.ScheduleType, task.ScheduledTime,
                task.ScheduledDayOfWeek is { } day ? (int)day : null, task.ScheduledDayOfMonth, task.OneTimeDate, task.IsDeleted,
                task.ArchivedAtUtc, task.CreatedAtUtc, task.UpdatedAtUtc, task.MonthlyWindowDays, task.MetricUnit,
                task.NumberAllowsFraction, task.NumberMinimum, task.NumberMaximum, task.AnswerRequired, task.TextMaxLength),
            cancellationToken);

    /// <summary>
    /// The date is checked while the payload is built, before the session is looked at, so a task
    /// without a date throws even when nothing would be queued.
    /// </summary>
    public static Task EnqueueInternalTaskAsync(ChecklistDbContext db, IOnlineSessionContext? session, TaskDefinition task, CancellationToken cancellationToken) =>
        EnqueueAsync(db, session, StoreSyncMutationType.CreateInternalTask, ServerSyncEntityType.TaskDefinition, task.Id,
            new CreateInternalTaskMutationDto(task.Id, task.Name, task.Description!,
                task.OneTimeDate ?? throw new InvalidOperationException("Не указана дата внутренней задачи."),
                task.ScheduledTime, task.DisplayOrder, task.CreatedAtUtc, task.UpdatedAtUtc),
            cancellationToken);

    public static Task EnqueueRuleAsync(ChecklistDbContext db, IOnlineSessionContext? session, DailyRule rule, CancellationToken cancellationToken) =>
        EnqueueAsync(db, session, StoreSyncMutationType.UpsertDailyRule, ServerSyncEntityType.DailyRule, rule.Id,
            new DailyRuleMutationDto(rule.Id, rule.DisplayOrder, rule.Title, rule.Body, rule.IsActive, rule.IsDeleted,
                rule.ArchivedAtUtc, rule.CreatedAtUtc, rule.UpdatedAtUtc),
            cancellationToken);

    /// <summary>
    /// Settings are one row per store, so the store location id serves as the entity id.
    /// </summary>
    public static Task EnqueueStoreSettingsAsync(ChecklistDbContext db, IOnlineSessionContext? session, StoreSettings settings, CancellationToken cancellationToken) =>
        EnqueueAsync(db, session, StoreSyncMutationType.UpsertStoreSettings, ServerSyncEntityType.StoreSettings, settings.StoreLocationId,
            new StoreSettingsMutationDto(settings.StoreLocationId, settings.AutostartEnabled, settings.TrayEnabled,
                settings.ForbidPreviousDayCompletion, settings.DailyTasksModuleEnabled, settings.ClimateModuleEnabled,
                settings.InternalTasksModuleEnabled, settings.CreatedAtUtc, settings.UpdatedAtUtc),
            cancellationToken);

    public static Task EnqueueTaskCompletionAsync(ChecklistDbContext db, IOnlineSessionContext? session, TaskExecution execution, CancellationToken cancellationToken) =>
        EnqueueAsync(db, session, StoreSyncMutationType.SetTaskCompletion, ServerSyncEntityType.TaskExecution, execution.Id,
            new TaskCompletionMutationDto(execution.Id, execution.TaskDefinitionId, execution.WorkDate, execution.Completed,
                execution.CompletedAtUtc, execution.CreatedAtUtc, execution.UpdatedAtUtc, execution.CompletedAtUtcOffsetMinutes),
            cancellationToken);

    /// <summary>
    /// The fingerprint names the definition the answer was given against.
    /// </summary>
    public static Task EnqueueMetricAnswerAsync(ChecklistDbContext db, IOnlineSessionContext? session, TaskExecution execution, string definitionFingerprint, CancellationToken cancellationToken) =>
        EnqueueAsync(db, session, StoreSyncMutationType.SaveMetricAnswer, ServerSyncEntityType.TaskExecution, execution.Id,
            new MetricAnswerMutationDto(execution.Id, execution.TaskDefinitionId, execution.WorkDate, execution.NumberAnswer,
                execution.TextAnswer, execution.CompletedAtUtc ?? execution.UpdatedAtUtc, execution.CreatedAtUtc,
                execution.UpdatedAtUtc, execution.CompletedAtUtcOffsetMinutes, definitionFingerprint),
            cancellationToken);

    /// <summary>
    /// The payload also carries the completion's last confirmed revision. It is read separately
    /// from the reading's own base revision, which EnqueueAsync looks up.
    /// </summary>
    public static async Task EnqueueClimateAsync(ChecklistDbContext db, IOnlineSessionContext? session, TemperatureHumidityReading reading, TaskExecution completion, CancellationToken cancellationToken)
    {
        // Checked here as well so that the revision query is skipped when nothing will be queued.
        if (DeviceScope(session) is not { } scope)
            return;
        // Null when the server has not yet confirmed this completion in this store.
        var executionRevision = await RevisionAsync(db, ServerSyncEntityType.TaskExecution, completion.Id, scope.StoreLocationId, cancellationToken);
        await EnqueueAsync(db, session, StoreSyncMutationType.SaveTemperatureHumidity, ServerSyncEntityType.TemperatureHumidityReading, reading.Id,
            new TemperatureHumidityMutationDto(reading.Id, completion.Id, reading.TaskDefinitionId, reading.WorkDate,
                reading.TemperatureC, reading.HumidityPercent, reading.RecordedAtUtc, reading.CreatedAtUtc, reading.UpdatedAtUtc,
                completion.CompletedAtUtc, completion.CreatedAtUtc, completion.UpdatedAtUtc, executionRevision,
                reading.RecordedAtUtcOffsetMinutes, completion.CompletedAtUtcOffsetMinutes),
            cancellationToken);
    }

    private static async Task EnqueueAsync<T>(
        ChecklistDbContext db,
        IOnlineSessionContext? session,
        StoreSyncMutationType mutationType,
        ServerSyncEntityType entityType,
        Guid entityId,
        T payload,
        CancellationToken cancellationToken)
    {
        // Only a store device with a selected store queues anything. Every other session leaves
        // the context untouched.
        if (DeviceScope(session) is not { } scope)
            return;
        // The row is only added to the context here. The caller's SaveChanges writes it together
        // with the change, and a failed save drops both.
        db.StoreSyncOutbox.Add(new StoreSyncOutboxEntity
        {
            OperationId = Guid.NewGuid(),
            StoreDeviceId = scope.StoreDeviceId,
            StoreLocationId = scope.StoreLocationId,
            EntityId = entityId,
            MutationType = mutationType,
            Payload = JsonSerializer.Serialize(payload),
            // The last revision the server confirmed; a queued follower is rebased when the
            // change before it is applied.
            BaseServerRevision = await RevisionAsync(db, entityType, entityId, scope.StoreLocationId, cancellationToken),
            CreatedAtUtc = DateTime.UtcNow,
            Status = StoreSyncOutboxStatus.Pending
        });
    }

    /// <summary>
    /// Both ids must be present. A store-device session without a selected store counts as no
    /// scope.
    /// </summary>
    private static (Guid StoreDeviceId, Guid StoreLocationId)? DeviceScope(IOnlineSessionContext? session) =>
        session?.Session is { PrincipalType: RuntimePrincipalType.StoreDevice, StoreDeviceId: { } device, SelectedStoreLocationId: { } location }
            ? (device, location)
            : null;

    /// <summary>
    /// Null when no server record exists for the entity in this store. The query reads the
    /// database, not unsaved changes in the context. More than one matching row makes
    /// SingleOrDefaultAsync throw.
    /// </summary>
    private static Task<long?> RevisionAsync(ChecklistDbContext db, ServerSyncEntityType entityType, Guid entityId, Guid locationId, CancellationToken cancellationToken) =>
        db.ServerSyncRecords.AsNoTracking()
            .Where(record => record.EntityType == entityType && record.EntityId == entityId && record.StoreLocationId == locationId)
            .Select(record => record.ServerRevision)
            .SingleOrDefaultAsync(cancellationToken);
}
