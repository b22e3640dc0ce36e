/*
 * Turns task definitions, daily rules and store settings into JSON mutation payloads and routes
 * each one according to the current online session. With no session or no selected store location,
 * nothing is sent. Store-device sessions flush the device's pending queue through deviceSync.
 * Owner sessions push the single item straight through the gateway, based on the stored server
 * revision, then record the returned revision and re-bootstrap the store. Errors before the server
 * applies the change surface as ChecklistValidationException, while errors after it are only
 * logged.
 */
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class AdministrativeSyncDispatcher(
    IOnlineSessionContext session,
    IStoreSyncGateway gateway,
    IServerRevisionProvider revisions,
    IStoreDeviceSyncService deviceSync,
    IStoreBootstrapService bootstrap,
    INetworkDiagnosticLog? diagnosticLog = null) : IAdministrativeSyncDispatcher
{
    /// <summary>
    /// Each entity field is copied into the DTO with enums cast to int, and a missing
    /// ScheduledDayOfWeek stays null rather than becoming 0; the task's own Id is the entity id
    /// sent to PushAsync.
    /// </summary>
    public Task PushTaskAsync(TaskDefinition task, CancellationToken ct = default) =>
        PushAsync(task.Id, StoreSyncMutationType.UpsertTaskDefinition, (int)ServerSyncEntityType.TaskDefinition, JsonSerializer.Serialize(
            new TaskDefinitionMutationDto(
                task.Id,
                task.AssignedEmployeeId,
                task.Name,
                task.Description,
                task.IsActive,
                task.DisplayOrder,
                (int)task.DayBlock,
                (int)task.ExecutionType,
                (int)task.ScheduleType,
                task.ScheduledTime,
                task.ScheduledDayOfWeek is { } day ? (int)day : null,
                task.ScheduledDayOfMonth,
                task.OneTimeDate,
                task.IsDeleted,
                task.ArchivedAtUtc,
                task.CreatedAtUtc,
                task.UpdatedAtUtc,
                task.MonthlyWindowDays,
                task.MetricUnit,
                task.NumberAllowsFraction,
                task.NumberMinimum,
                task.NumberMaximum,
                task.AnswerRequired,
                task.TextMaxLength)), ct);

    public Task PushRuleAsync(DailyRule rule, CancellationToken ct = default) =>
        PushAsync(rule.Id, StoreSyncMutationType.UpsertDailyRule, (int)ServerSyncEntityType.DailyRule, JsonSerializer.Serialize(
            new DailyRuleMutationDto(rule.Id, rule.DisplayOrder, rule.Title, rule.Body, rule.IsActive,
                rule.IsDeleted, rule.ArchivedAtUtc, rule.CreatedAtUtc, rule.UpdatedAtUtc)), ct);

    /// <summary>
    /// Settings have no id of their own, so StoreLocationId serves as the entity id for both the
    /// revision lookup and the push item.
    /// </summary>
    public Task PushStoreSettingsAsync(StoreSettings value, CancellationToken ct = default) =>
        PushAsync(value.StoreLocationId, StoreSyncMutationType.UpsertStoreSettings, (int)ServerSyncEntityType.StoreSettings, JsonSerializer.Serialize(
            new StoreSettingsMutationDto(
                value.StoreLocationId,
                value.AutostartEnabled,
                value.TrayEnabled,
                value.ForbidPreviousDayCompletion,
                value.DailyTasksModuleEnabled,
                value.ClimateModuleEnabled,
                value.InternalTasksModuleEnabled,
                value.CreatedAtUtc,
                value.UpdatedAtUtc)), ct);

    private async Task PushAsync(
        Guid id,
        StoreSyncMutationType type,
        int entityType,
        string payload,
        CancellationToken ct)
    {
        var owner = session.Session;
        // A missing session or unselected location is a silent no-op, not an error.
        if (owner?.SelectedStoreLocationId is not { } locationId) return;
        if (owner.PrincipalType == RuntimePrincipalType.StoreDevice)
        {
            // The payload built by the caller is not sent from this branch; it is only read below
            // to pick the error message.
            var queued = await deviceSync.PushPendingAsync(ct);
            // Only an upgrade-required failure on a task whose ExecutionType is Number or any
            // higher enum value throws, e.g. a Number task; every other queued outcome returns
            // quietly.
            if (queued.FailureStatus == StoreSyncGatewayStatus.ServerUpgradeRequired &&
                type == StoreSyncMutationType.UpsertTaskDefinition &&
                JsonSerializer.Deserialize<TaskDefinitionMutationDto>(payload)?.ExecutionType >= (int)TaskExecutionType.Number)
            {
                throw new ChecklistValidationException(
                    "Для показателей нужно обновление сервера. Изменения сохранены на этом компьютере и ожидают отправки.");
            }

            return;
        }

        // Sessions that are neither store devices nor owners return without pushing.
        if (owner.EmployeeRole != EmployeeRole.Owner) return;
        // The revision already recorded for this entity and location is sent with the item so the
        // server can detect a conflicting change.
        var revision = await revisions.GetAsync(entityType, id, locationId, ct);
        // A new item id is generated on every call.
        var item = new StoreSyncPushItemDto(Guid.NewGuid(), type, id, revision, payload);
        var attempt = await gateway.PushAsync(locationId, new[] { item }, ct);
        // SingleOrDefault yields null for an empty or missing list but throws if the server
        // returns several items, and that exception is not caught here.
        var response = attempt.Items?.SingleOrDefault();
        if (attempt.Status != StoreSyncGatewayStatus.Success || response is null)
        {
            throw new ChecklistValidationException(attempt.Status ==
                StoreSyncGatewayStatus.ServerUpgradeRequired
                    ? "Для показателей нужно обновление сервера. Изменение на сервер не отправлено."
                    : "Не удалось отправить изменение на сервер.");
        }

        // ProductTerminology.Current picks between the two wordings of the same conflict message.
        if (response.Status == StoreSyncItemResultStatus.Conflict)
        {
            throw new ChecklistValidationException(ProductTerminology.Current(
                "Конфликт изменений. Локальная версия сохранена; обновите данные магазина.",
                "Конфликт изменений. Локальная версия сохранена; обновите данные точки."));
        }

        // AlreadyApplied counts as success, so the returned revision is still recorded and the store
        // refreshed.
        if (response.Status is not StoreSyncItemResultStatus.Applied
            and not StoreSyncItemResultStatus.AlreadyApplied)
        {
            throw new ChecklistValidationException("Сервер отклонил изменение.");
        }

        try
        {
            // CancellationToken.None keeps the new revision from being lost to a cancellation that
            // arrives after the server already applied the change; the bootstrap that follows
            // still honours ct.
            await revisions.AcceptAsync(entityType, id, locationId, response.EntityRevision, CancellationToken.None);
            var refresh = await bootstrap.BootstrapAsync(locationId, ct);
            if (!refresh.Succeeded)
            {
                // An unsuccessful refresh is logged by its status name instead of being thrown.
                LogRefreshFailure(refresh.Status.ToString());
            }
        }
        catch (Exception exception)
        {
            // The command transaction is already committed. A same-operation refresh/accept failure must
            // not make the owner retry a branch or business mutation, because push is idempotent and the
            // next explicit sync can safely resume without duplicating the server body.
            LogRefreshFailure(exception.GetType().Name);
        }
    }

    /// <summary>
    /// Falls back to NullNetworkDiagnosticLog when no log was injected; category carries either the
    /// bootstrap status or the exception type name.
    /// </summary>
    private void LogRefreshFailure(string category)
    {
        (diagnosticLog ?? NullNetworkDiagnosticLog.Instance).Write(new NetworkDiagnosticEvent(
            "administrative-post-commit",
            "owner-user",
            "read",
            1,
            0,
            "committed-refresh-pending",
            null,
            null,
            category));
    }
}
