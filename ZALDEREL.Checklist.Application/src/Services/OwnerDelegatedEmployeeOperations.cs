/*
 * Sends owner-made checklist changes straight to the server while the owner acts in delegated
 * employee mode. Each public operation checks the delegation through RequiredLocation and looks up
 * the day's execution for the task. It then builds push items, caches them under a key made from
 * the change's content, and hands them to SubmitAsync. SubmitAsync pushes the items and matches
 * the response against the request's OperationIds. It then clears the cache entry, runs a
 * bootstrap of the location, and turns any rejection into ChecklistValidationException. The shared
 * _isOnline flag is updated by push outcomes, ReconnectAsync and leaving the mode, and
 * ConnectivityChanged fires only when the flag actually flips.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Прямые запросы к серверу при передаче режима владельца сотруднику.
/// Повторная попытка с тем же содержимым сохраняет фиксированный
/// идентификатор операции, а значит не создаёт дубль на сервере.
/// </summary>
public sealed class OwnerDelegatedEmployeeOperations : IOwnerDelegatedEmployeeOperations
{
    /// <summary>
    /// Entity-type codes passed to _revisions.GetAsync, which returns the server revision used as
    /// each push item's baseline.
    /// </summary>
    private const int TaskDefinitionEntityType = (int)ServerSyncEntityType.TaskDefinition;
    private const int TaskExecutionEntityType = (int)ServerSyncEntityType.TaskExecution;
    private const int ClimateReadingEntityType = (int)ServerSyncEntityType.TemperatureHumidityReading;
    private readonly IOnlineSessionContext _sessions;
    private readonly IOwnerDelegatedEmployeeModeContext _mode;
    private readonly IStoreSyncGateway _gateway;
    private readonly IStoreBootstrapService _bootstrap;
    private readonly IServerRevisionProvider _revisions;
    private readonly ITaskExecutionRepository _executions;
    /// <summary>
    /// Prepared push items keyed by the content of the change. A retry with the same key resends
    /// the same list, so the OperationIds stay the same and the server can report AlreadyApplied
    /// instead of creating a duplicate. Entries are removed after a completed push, after an
    /// Unauthorized or Forbidden response, or when a completion is toggled to the other state.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<StoreSyncPushItemDto>> _pending = new();
    /// <summary>
    /// Kept as an int rather than a bool so Volatile.Read and Interlocked.Exchange can be used; 1
    /// means online, and the service starts online.
    /// </summary>
    private int _isOnline = 1;

    public OwnerDelegatedEmployeeOperations(
        IOnlineSessionContext sessions,
        IOwnerDelegatedEmployeeModeContext mode,
        IStoreSyncGateway gateway,
        IStoreBootstrapService bootstrap,
        IServerRevisionProvider revisions,
        ITaskExecutionRepository executions)
    {
        _sessions = sessions;
        _mode = mode;
        _gateway = gateway;
        _bootstrap = bootstrap;
        _revisions = revisions;
        _executions = executions;
        // Leaving delegated mode resets the flag to online, so an offline state from a failed push
        // does not outlive the mode; SetOnline raises ConnectivityChanged only if the flag was 0.
        _mode.ModeChanged += (_, _) =>
        {
            if (!_mode.IsActive) SetOnline(true);
        };
    }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Exchange in SetOnline so a reader on another thread
    /// sees the latest value.
    /// </summary>
    public bool IsOnline => Volatile.Read(ref _isOnline) == 1;
    public event EventHandler? ConnectivityChanged;

    /// <summary>
    /// Sends one SetTaskCompletion item, plus an UpsertTaskDefinition item when a OneTime task is
    /// being completed, and throws ChecklistValidationException if the server does not accept every
    /// item.
    /// </summary>
    public async Task SetTaskCompletionAsync(
        TaskDefinition task,
        DateOnly workDate,
        bool completed,
        DateTimeOffset changedAt,
        CancellationToken cancellationToken = default)
    {
        var locationId = RequiredLocation();
        // SingleOrDefault throws if more than one execution for this task exists on the same work
        // date.
        var existing = (await _executions.GetForDateAsync(workDate, cancellationToken))
            .SingleOrDefault(item => item.TaskDefinitionId == task.Id);
        // When no execution exists yet, a fresh Id is drawn on every call, but a cached list from
        // an earlier attempt keeps the Id it was built with and this one goes unused.
        var executionId = existing?.Id ?? Guid.NewGuid();
        var changedUtc = changedAt.UtcDateTime;
        // The key includes the completed flag. Re-sending the same state reuses the cached
        // operations, while toggling produces a different key and new OperationIds, and drops the
        // other state's cached operations, so a later toggle back is not answered AlreadyApplied.
        var key = FormattableString.Invariant(
            $"completion|{locationId:N}|{task.Id:N}|{workDate:yyyyMMdd}|{completed}");
        _pending.TryRemove(FormattableString.Invariant(
            $"completion|{locationId:N}|{task.Id:N}|{workDate:yyyyMMdd}|{!completed}"), out _);
        var items = await GetOrCreateAsync(key, async () =>
        {
            // Baselines are read only inside the factory, so a retry with a cached key resends the
            // revision captured on the first attempt rather than a newer one.
            var executionBaseline = await _revisions.GetAsync(
                TaskExecutionEntityType, executionId, locationId, cancellationToken);
            // When unchecking, the completion time and offset are sent as null; the creation time
            // falls back to changedUtc when no execution exists.
            var completion = new StoreSyncPushItemDto(
                Guid.NewGuid(),
                StoreSyncMutationType.SetTaskCompletion,
                executionId,
                executionBaseline,
                JsonSerializer.Serialize(new TaskCompletionMutationDto(
                    executionId,
                    task.Id,
                    workDate,
                    completed,
                    completed ? changedUtc : null,
                    existing?.CreatedAtUtc ?? changedUtc,
                    changedUtc,
                    completed ? StoreLocalTimestamp.GetOffsetMinutes(changedAt) : null)));
            // Only completing a OneTime task adds the definition upsert; unchecking, or any
            // recurring schedule, sends the completion item alone.
            if (!completed || task.ScheduleType != TaskScheduleType.OneTime)
                return [completion];

            var definitionBaseline = await _revisions.GetAsync(
                TaskDefinitionEntityType, task.Id, locationId, cancellationToken);
            // The upsert copies every task field and stamps changedUtc plus a value one tick
            // later, e.g. 10:00:00.0000000 and 10:00:00.0000001, so the second timestamp is
            // strictly after the first.
            var archive = new StoreSyncPushItemDto(
                Guid.NewGuid(),
                StoreSyncMutationType.UpsertTaskDefinition,
                task.Id,
                definitionBaseline,
                JsonSerializer.Serialize(new TaskDefinitionMutationDto(
                    task.Id,
                    task.AssignedEmployeeId,
                    task.Name,
                    task.Description,
                    false,
                    task.DisplayOrder,
                    (int)task.DayBlock,
                    (int)task.ExecutionType,
                    (int)task.ScheduleType,
                    task.ScheduledTime,
                    task.ScheduledDayOfWeek is { } day ? (int)day : null,
                    task.ScheduledDayOfMonth,
                    task.OneTimeDate,
                    true,
                    changedUtc,
                    task.CreatedAtUtc,
                    changedUtc.AddTicks(1),
                    task.MonthlyWindowDays,
                    task.MetricUnit,
                    task.NumberAllowsFraction,
                    task.NumberMinimum,
                    task.NumberMaximum,
                    task.AnswerRequired,
                    task.TextMaxLength)));
            return [completion, archive];
        });
        // Climate conflicts are not tolerated here, so any Conflict result makes SubmitAsync
        // throw.
        await SubmitAsync(key, locationId, items,
            allowClimateConflict: false, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns false when the server answers ClimatePeriodAlreadyRecorded for an item and true when
    /// every item is applied; any other rejection throws.
    /// </summary>
    public async Task<bool> SaveClimateAsync(
        TaskDefinition task,
        DateOnly workDate,
        decimal temperatureC,
        decimal humidityPercent,
        DateTimeOffset recordedAt,
        CancellationToken cancellationToken = default)
    {
        var locationId = RequiredLocation();
        var existingExecution = (await _executions.GetForDateAsync(workDate, cancellationToken))
            .SingleOrDefault(item => item.TaskDefinitionId == task.Id);
        // A new reading Id is drawn per call, but a retry whose key is already cached resends the
        // reading Id stored with the first attempt.
        var readingId = Guid.NewGuid();
        var executionId = existingExecution?.Id ?? Guid.NewGuid();
        var recordedUtc = recordedAt.UtcDateTime;
        // Decimals keep their scale in invariant formatting, so 21.5 and 21.50 give different keys
        // ("...|21.5|40" versus "...|21.50|40") and are treated as different changes.
        var key = FormattableString.Invariant(
            $"climate|{locationId:N}|{task.Id:N}|{workDate:yyyyMMdd}|{temperatureC}|{humidityPercent}");
        var items = await GetOrCreateAsync(key, async () =>
        {
            var readingBaseline = await _revisions.GetAsync(
                ClimateReadingEntityType, readingId, locationId, cancellationToken);
            // The execution baseline is also written into the reading payload itself, not only
            // looked up for it.
            var executionBaseline = await _revisions.GetAsync(
                TaskExecutionEntityType, executionId, locationId, cancellationToken);
            // One offset is computed from recordedAt and used for both offset fields of the
            // payload.
            var offsetMinutes = StoreLocalTimestamp.GetOffsetMinutes(recordedAt);
            var climate = new StoreSyncPushItemDto(
                Guid.NewGuid(),
                StoreSyncMutationType.SaveTemperatureHumidity,
                readingId,
                readingBaseline,
                JsonSerializer.Serialize(new TemperatureHumidityMutationDto(
                    readingId,
                    executionId,
                    task.Id,
                    workDate,
                    temperatureC,
                    humidityPercent,
                    recordedUtc,
                    recordedUtc,
                    recordedUtc,
                    recordedUtc,
                    existingExecution?.CreatedAtUtc ?? recordedUtc,
                    recordedUtc,
                    executionBaseline,
                    offsetMinutes,
                    offsetMinutes)));
            // Unlike the completion path, every climate save on a OneTime task adds the definition
            // upsert, because there is no unchecking case here.
            if (task.ScheduleType != TaskScheduleType.OneTime)
                return [climate];

            var definitionBaseline = await _revisions.GetAsync(
                TaskDefinitionEntityType, task.Id, locationId, cancellationToken);
            var archive = new StoreSyncPushItemDto(
                Guid.NewGuid(),
                StoreSyncMutationType.UpsertTaskDefinition,
                task.Id,
                definitionBaseline,
                JsonSerializer.Serialize(new TaskDefinitionMutationDto(
                    task.Id,
                    task.AssignedEmployeeId,
                    task.Name,
                    task.Description,
                    false,
                    task.DisplayOrder,
                    (int)task.DayBlock,
                    (int)task.ExecutionType,
                    (int)task.ScheduleType,
                    task.ScheduledTime,
                    task.ScheduledDayOfWeek is { } day ? (int)day : null,
                    task.ScheduledDayOfMonth,
                    task.OneTimeDate,
                    true,
                    recordedUtc,
                    task.CreatedAtUtc,
                    recordedUtc.AddTicks(1),
                    task.MonthlyWindowDays,
                    task.MetricUnit,
                    task.NumberAllowsFraction,
                    task.NumberMinimum,
                    task.NumberMaximum,
                    task.AnswerRequired,
                    task.TextMaxLength)));
            return [climate, archive];
        });
        // The boolean reports whether the reading was new or hit an already recorded period.
        return await SubmitAsync(key, locationId, items,
            allowClimateConflict: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sends one SaveMetricAnswer item, plus a definition upsert for OneTime tasks; an already
    /// completed execution either short-circuits or throws before any request is made.
    /// </summary>
    public async Task SaveMetricAnswerAsync(
        TaskDefinition task,
        DateOnly workDate,
        decimal? numberAnswer,
        string? textAnswer,
        DateTimeOffset changedAt,
        string definitionFingerprint,
        CancellationToken cancellationToken = default)
    {
        var locationId = RequiredLocation();
        // Captured before the awaits below, so a session swap that happens while the items are
        // being built can be detected before sending.
        var sessionAtStart = _sessions.Session;
        var execution = (await _executions.GetForDateAsync(workDate, cancellationToken))
            .SingleOrDefault(item => item.TaskDefinitionId == task.Id);
        if (execution?.Completed == true)
        {
            // Сохранённый результат иммутабелен. Повтор того же значения
            // после потери ответа не является операцией и не создаёт дубль;
            // другое значение запрещено.
            if (execution.NumberAnswer == numberAnswer
                && execution.TextAnswer == textAnswer)
            {
                return;
            }
            throw new ChecklistValidationException(
                "Сохранённый ответ нельзя изменять. История сохранена.");
        }
        var executionId = execution?.Id ?? Guid.NewGuid();
        var utc = changedAt.UtcDateTime;
        // The answer pair is serialized into the key, so null and empty text, or different
        // numbers, give distinct keys; e.g. 5 and null give
        // ...{"numberAnswer":5,"textAnswer":null}. definitionFingerprint is not part of the key,
        // so a retry with the same answer resends the fingerprint from the first attempt.
        var key = string.Concat(
            $"metric|{locationId:N}|{task.Id:N}|{workDate:yyyyMMdd}|",
            JsonSerializer.Serialize(new { numberAnswer, textAnswer }));
        var items = await GetOrCreateAsync(key, async () =>
        {
            var executionBaseline = await _revisions.GetAsync(
                TaskExecutionEntityType, executionId, locationId, cancellationToken);
            var metric = new StoreSyncPushItemDto(
                Guid.NewGuid(),
                StoreSyncMutationType.SaveMetricAnswer,
                executionId,
                executionBaseline,
                JsonSerializer.Serialize(new MetricAnswerMutationDto(
                    executionId,
                    task.Id,
                    workDate,
                    numberAnswer,
                    textAnswer,
                    utc,
                    execution?.CreatedAtUtc ?? utc,
                    utc,
                    StoreLocalTimestamp.GetOffsetMinutes(changedAt),
                    definitionFingerprint)));
            if (task.ScheduleType != TaskScheduleType.OneTime)
                return [metric];

            var definitionBaseline = await _revisions.GetAsync(
                TaskDefinitionEntityType, task.Id, locationId, cancellationToken);
            var archive = new StoreSyncPushItemDto(
                Guid.NewGuid(),
                StoreSyncMutationType.UpsertTaskDefinition,
                task.Id,
                definitionBaseline,
                JsonSerializer.Serialize(new TaskDefinitionMutationDto(
                    task.Id,
                    task.AssignedEmployeeId,
                    task.Name,
                    task.Description,
                    false,
                    task.DisplayOrder,
                    (int)task.DayBlock,
                    (int)task.ExecutionType,
                    (int)task.ScheduleType,
                    task.ScheduledTime,
                    task.ScheduledDayOfWeek is { } day ? (int)day : null,
                    task.ScheduledDayOfMonth,
                    task.OneTimeDate,
                    true,
                    utc,
                    task.CreatedAtUtc,
                    utc.AddTicks(1),
                    task.MonthlyWindowDays,
                    task.MetricUnit,
                    task.NumberAllowsFraction,
                    task.NumberMinimum,
                    task.NumberMaximum,
                    task.AnswerRequired,
                    task.TextMaxLength)));
            return [metric, archive];
        });
        // Re-checks after the awaits, since RequiredLocation may now throw or return a different
        // location; this throw leaves the cached items in place.
        if (RequiredLocation() != locationId || _sessions.Session != sessionAtStart)
        {
            throw new ChecklistValidationException(
                "Торговая точка изменилась. Ответ не отправлен.");
        }
        await SubmitAsync(key, locationId, items,
            allowClimateConflict: false, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The key holds only location and task Id, so any later call for the same task Id reuses the
    /// first payload even if the task's fields have changed since, until the entry is cleared.
    /// </summary>
    public async Task<Guid> CreateInternalTaskAsync(
        TaskDefinition task,
        CancellationToken cancellationToken = default)
    {
        var locationId = RequiredLocation();
        var key = $"internal|{locationId:N}|{task.Id:N}";
        var items = await GetOrCreateAsync(key, async () =>
        {
            var baseline = await _revisions.GetAsync(
                TaskDefinitionEntityType, task.Id, locationId, cancellationToken);
            // A missing OneTimeDate throws inside the factory, so nothing is cached and nothing is
            // sent.
            return new[]
            {
                new StoreSyncPushItemDto(
                    Guid.NewGuid(),
                    StoreSyncMutationType.CreateInternalTask,
                    task.Id,
                    baseline,
                    JsonSerializer.Serialize(new CreateInternalTaskMutationDto(
                        task.Id,
                        task.Name,
                        task.Description,
                        task.OneTimeDate ?? throw new InvalidOperationException(
                            "Не указана дата внутренней задачи."),
                        task.ScheduledTime,
                        task.DisplayOrder,
                        task.CreatedAtUtc,
                        task.UpdatedAtUtc))),
            };
        });
        await SubmitAsync(key, locationId, items,
            allowClimateConflict: false, cancellationToken: cancellationToken);
        // Returns the caller's task Id unchanged once the server accepts the item.
        return task.Id;
    }

    /// <summary>
    /// Returns false without touching the connectivity flag when delegated mode is inactive or has
    /// no location; otherwise the bootstrap outcome decides the flag.
    /// </summary>
    public async Task<bool> ReconnectAsync(CancellationToken cancellationToken = default)
    {
        if (!_mode.IsActive || _mode.StoreLocationId is not { } locationId)
            return false;
        var result = await _bootstrap.BootstrapAsync(locationId, cancellationToken);
        // Both successful bootstrap outcomes count as online; every other status sets the flag to
        // offline.
        var online = result.Status is StoreBootstrapStatus.Success or StoreBootstrapStatus.SuccessWithProtectedLocalChanges;
        SetOnline(online);
        return online;
    }

    /// <summary>
    /// Shared by all operations: either confirms that the server accepted the exact set of
    /// OperationIds sent, or throws; the return value is false only for a tolerated climate
    /// conflict.
    /// </summary>
    private async Task<bool> SubmitAsync(
        string key,
        Guid locationId,
        IReadOnlyList<StoreSyncPushItemDto> items,
        bool allowClimateConflict,
        CancellationToken cancellationToken)
    {
        var response = await _gateway.PushAsync(locationId, items, cancellationToken);
        if (response.Status != StoreSyncGatewayStatus.Success || response.Items is null)
        {
            // Only ServerUnavailable marks the service offline; other failure statuses leave the
            // flag as it was.
            if (response.Status == StoreSyncGatewayStatus.ServerUnavailable) SetOnline(false);
            // After an auth failure the cached items are dropped, so the next attempt rebuilds
            // them with fresh OperationIds and baselines. Other failures keep the items for a
            // retry.
            if (response.Status is StoreSyncGatewayStatus.Unauthorized or StoreSyncGatewayStatus.Forbidden)
            {
                _pending.TryRemove(key, out _);
            }
            // Any status without its own case falls into the no-connection message, including
            // ServerUnavailable and a Success response whose Items is null.
            var message = response.Status switch
            {
                StoreSyncGatewayStatus.ServerUpgradeRequired =>
                    "Для показателей нужно обновление сервера. Ответ на сервер не отправлен; "
                    + "повторите после обновления.",
                StoreSyncGatewayStatus.Unauthorized =>
                    "Сессия владельца больше не действует. Вернитесь в приложение владельца и войдите снова.",
                StoreSyncGatewayStatus.Forbidden =>
                    "Нет доступа к изменению данных выбранной торговой точки.",
                _ => "Нет связи с сервером. Изменение не сохранено. Повторите попытку после восстановления соединения.",
            };
            throw new ChecklistValidationException(message);
        }
        // The response must match the request one-to-one. For a request with A and B, a response
        // of A and A fails the distinct count, and A and C fails because C was never sent. The
        // cache entry stays, so a retry resends the same ids.
        if (response.Items.Count != items.Count
            || response.Items.Select(item => item.OperationId).Distinct().Count() != items.Count
            || response.Items.Any(item => items.All(request => request.OperationId != item.OperationId)))
        {
            throw new ChecklistValidationException(
                "Сервер вернул некорректный результат. Изменение не подтверждено.");
        }
        // The entry is cleared before item statuses are checked, so even a rejected change is
        // rebuilt with new OperationIds on the next attempt.
        _pending.TryRemove(key, out _);
        SetOnline(true);
        var climateConflict = allowClimateConflict && response.Items.Any(item =>
            item.Status == StoreSyncItemResultStatus.Conflict
            && item.ErrorCode == "ClimatePeriodAlreadyRecorded");
        // Успешные и идемпотентно сохранённые результаты считаются принятыми
        // сервером. Любой иной конфликт или ошибка прерывают действие.
        var accepted = response.Items.All(item =>
            item.Status is StoreSyncItemResultStatus.Applied
                or StoreSyncItemResultStatus.AlreadyApplied
            || (allowClimateConflict && item.Status == StoreSyncItemResultStatus.Conflict
                && item.ErrorCode == "ClimatePeriodAlreadyRecorded"));
        // The bootstrap runs whether or not the items were accepted, and before the rejection is
        // thrown; its result is ignored here.
        await _bootstrap.BootstrapAsync(locationId, cancellationToken);
        if (!accepted)
        {
            // If any item is a Conflict, the message tells the user to refresh and retry; all
            // other rejections get the generic message.
            throw new ChecklistValidationException(
                response.Items.Any(item => item.Status == StoreSyncItemResultStatus.Conflict)
                    ? ProductTerminology.Current(
                        "Данные магазина изменились на сервере. Обновите экран и повторите действие.",
                        "Данные точки изменились на сервере. Обновите экран и повторите действие.")
                    : "Сервер отклонил изменение.");
        }
        // For calls with allowClimateConflict false, climateConflict is always false, so reaching
        // this line returns true.
        return !climateConflict;
    }

    private Guid RequiredLocation()
    {
        var session = _sessions.Session;
        // Sending requires an active delegation, the owner's own session, and a selected location
        // equal to the delegated one.
        if (!_mode.IsActive || _mode.StoreLocationId is not { } locationId
            || session is not { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner }
            || session.SelectedStoreLocationId != locationId)
        {
            throw new ChecklistValidationException(
                "Режим сотрудника владельца больше не активен.");
        }
        // A null Entitlement does not block sending; only an explicit false does.
        if (session.Entitlement?.OwnerMutationAllowed == false)
            throw new ChecklistValidationException("Доступ к изменению данных приостановлен.");
        return locationId;
    }

    /// <summary>
    /// Check, then build, then GetOrAdd. Two concurrent callers with the same key may both run the
    /// factory, but GetOrAdd keeps whichever list was stored first and both callers get that list.
    /// A factory that throws leaves no entry.
    /// </summary>
    private async Task<IReadOnlyList<StoreSyncPushItemDto>> GetOrCreateAsync(
        string key,
        Func<Task<IReadOnlyList<StoreSyncPushItemDto>>> factory)
    {
        if (_pending.TryGetValue(key, out var existing)) return existing;
        var created = await factory();
        return _pending.GetOrAdd(key, created);
    }

    private void SetOnline(bool value)
    {
        var next = value ? 1 : 0;
        // Exchange returns the previous value, so the event fires only on a real transition, and
        // it runs on the thread that caused the change.
        if (Interlocked.Exchange(ref _isOnline, next) != next)
            ConnectivityChanged?.Invoke(this, EventArgs.Empty);
    }
}
