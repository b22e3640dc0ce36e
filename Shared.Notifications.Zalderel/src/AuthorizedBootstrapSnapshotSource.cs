/*
 * Builds today's checklist snapshot for a notification scope from one store bootstrap fetch, after
 * checking that the current online session is an administrator user account bound to the scope's
 * organization and selected store. ReadAsync checks authorization before and after the awaited
 * fetch and rejects the read if the session object was replaced meanwhile. It accepts only the
 * current local store day, and only fresh, matching, active store data. Due task definitions
 * become TodayTaskState entries, completed Number/Text tasks known only from history snapshots are
 * added, and each entry is kept only if its module is available in the store settings.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Scheduling;

namespace Shared.Notifications.Zalderel;

public sealed class AuthorizedBootstrapSnapshotSource : IScopedChecklistSnapshotSource
{
    /// <summary>
    /// Compared with a fixed product id and with both the scope and the session product ids in
    /// EnsureScope.
    /// </summary>
    private readonly string productId;
    private readonly IOnlineSessionContext sessions;
    private readonly IStoreBootstrapGateway gateway;
    private readonly TimeProvider clock;
    /// <summary>
    /// Resolved on every read with FindSystemTimeZoneById, so an unknown id fails each call rather
    /// than construction.
    /// </summary>
    private readonly string timeZoneId;

    public AuthorizedBootstrapSnapshotSource(
        string compiledProductId,
        IOnlineSessionContext sessions,
        IStoreBootstrapGateway gateway,
        TimeProvider clock,
        string timeZoneId)
    {
        productId = compiledProductId;
        this.sessions = sessions;
        this.gateway = gateway;
        this.clock = clock;
        this.timeZoneId = timeZoneId;
    }

    public async Task<ScopedChecklistSnapshot> ReadAsync(
        NotificationScope scope,
        DateOnly workDate,
        CancellationToken cancellationToken)
    {
        scope.Validate();
        var session = sessions.Session;
        // Authorization is checked before any network call so an unauthorized scope never reaches
        // the gateway.
        EnsureScope(scope, session);
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        // The work date must equal today in the store zone: at 23:30 UTC with a UTC+2 zone the
        // local date is already the next day, so passing the UTC date throws.
        if (workDate != DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), timeZone).DateTime))
            throw new InvalidOperationException("Only the current store day is supported.");

        var result = await gateway.FetchAsync(scope.StoreLocationId, cancellationToken);
        // The session can change while the fetch is awaited, so the scope is checked again against
        // the session as it is now.
        EnsureScope(scope, sessions.Session);
        // Compares object identity: a new session object fails even if it carries the same values
        // as the one checked first.
        if (ReferenceEquals(session, sessions.Session) == false)
            throw new InvalidOperationException("Session changed during notification read.");
        var data = result.Data;
        var now = clock.GetUtcNow();
        // Data must be generated at most two minutes ago and not in the future, and the zone's
        // current offset must match the location's, e.g. a UTC+3 zone gives 180, which must equal
        // UtcOffsetMinutes, or a DST change makes the read fail.
        if (result.Status != StoreBootstrapGatewayStatus.Success ||
            data is null ||
            data.OrganizationId != scope.OrganizationId ||
            data.Location.Id != scope.StoreLocationId ||
            data.StoreSettings.StoreLocationId != scope.StoreLocationId ||
            data.Location.IsActive == false ||
            data.GeneratedAtUtc > now ||
            now - data.GeneratedAtUtc > TimeSpan.FromMinutes(2) ||
            timeZone.GetUtcOffset(now).TotalMinutes != data.Location.UtcOffsetMinutes)
            throw new InvalidOperationException("Authorized fresh store snapshot is unavailable.");
        // Uses the scope's store id and copies only the three module flags that
        // StoreModuleAvailability reads here.
        var settings = new StoreSettings
        {
            StoreLocationId = scope.StoreLocationId,
            DailyTasksModuleEnabled = data.StoreSettings.DailyTasksModuleEnabled,
            ClimateModuleEnabled = data.StoreSettings.ClimateModuleEnabled,
            InternalTasksModuleEnabled = data.StoreSettings.InternalTasksModuleEnabled
        };
        var tasks = new List<TodayTaskState>();
        // Inactive, deleted or archived definitions never enter the first pass.
        foreach (var task in data.TaskDefinitions.Where(t => t.IsActive && !t.IsDeleted && t.ArchivedAtUtc is null))
        {
            var executions = data.TaskExecutions.Where(e => e.TaskDefinitionId == task.Id).ToArray();
            // Placeholders that only TryGetCycle overwrites, in the Monthly branch.
            var (cycleStart, cycleEnd) = (DateOnly.MinValue, DateOnly.MinValue);
            // A Monthly task is due only inside its cycle, when loaded history reaches back to the
            // cycle start and no execution in the cycle is completed; a OneTime task stays due
            // from its date on until any completed execution, if history covers that date. Unknown
            // schedule types are never due.
            var required = task.ScheduleType switch
            {
                TaskScheduleType.Daily => true,
                TaskScheduleType.Weekly => task.ScheduledDayOfWeek == workDate.DayOfWeek,
                TaskScheduleType.Monthly => MonthlyTaskWindow.TryGetCycle(workDate, task.ScheduledDayOfMonth, task.MonthlyWindowDays, out cycleStart, out cycleEnd) &&
                    data.HistoryFromDate <= cycleStart &&
                    executions.Any(e => e.Completed && e.WorkDate >= cycleStart && e.WorkDate <= cycleEnd) == false,
                TaskScheduleType.OneTime => task.OneTimeDate is { } oneTimeDate && oneTimeDate <= workDate && data.HistoryFromDate <= oneTimeDate && executions.Any(e => e.Completed) == false,
                _ => false
            };
            if (required == false) continue;
            var matches = executions.Where(e => e.WorkDate == workDate).ToArray();
            // At most one execution per task and day is allowed; duplicates fail the whole read
            // rather than picking one.
            if (matches.Length > 1) throw new InvalidOperationException("Ambiguous task execution.");
            var execution = matches.SingleOrDefault();
            var history = data.TaskHistorySnapshots
                .Where(h => h.TaskDefinitionId == task.Id && h.WorkDate == workDate)
                .ToArray();
            if (history.Length > 1) throw new InvalidOperationException("Ambiguous task history snapshot.");
            var historySnapshot = history.SingleOrDefault();
            // Several readings on one day are allowed; the one with the latest RecordedAtUtc wins.
            var temperature = data.TemperatureHumidityReadings
                .Where(r => r.TaskDefinitionId == task.Id && r.WorkDate == workDate)
                .OrderByDescending(r => r.RecordedAtUtc)
                .FirstOrDefault();
            // A TemperatureHumidity task counts as done when any reading exists that day; others
            // need a completed execution. Answer constraints come from the day's history snapshot
            // when present, else from the current definition.
            var state = new TodayTaskState(
                task.Id,
                task.Name,
                task.Description,
                task.DayBlock,
                task.ExecutionType,
                task.ScheduleType,
                task.ScheduledTime,
                task.ExecutionType == TaskExecutionType.TemperatureHumidity ? temperature is not null : execution?.Completed == true,
                execution?.CompletedAtUtc,
                TemperatureC: temperature?.TemperatureC,
                HumidityPercent: temperature?.HumidityPercent,
                RecordedAtUtc: temperature?.RecordedAtUtc,
                CompletedAtUtcOffsetMinutes: execution?.CompletedAtUtcOffsetMinutes,
                RecordedAtUtcOffsetMinutes: temperature?.RecordedAtUtcOffsetMinutes,
                OneTimeDate: task.OneTimeDate,
                MetricUnit: historySnapshot is null ? task.MetricUnit : historySnapshot.MetricUnit,
                NumberAllowsFraction: historySnapshot?.NumberAllowsFraction ?? task.NumberAllowsFraction,
                NumberMinimum: historySnapshot is null ? task.NumberMinimum : historySnapshot.NumberMinimum,
                NumberMaximum: historySnapshot is null ? task.NumberMaximum : historySnapshot.NumberMaximum,
                AnswerRequired: historySnapshot?.AnswerRequired ?? task.AnswerRequired,
                TextMaxLength: historySnapshot?.TextMaxLength ?? task.TextMaxLength,
                NumberAnswer: execution?.NumberAnswer,
                TextAnswer: execution?.TextAnswer);
            // Keyed on the current definition's type: a Number/Text task with a snapshot shows the
            // snapshot's name and execution type.
            if (historySnapshot is not null &&
                state.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text)
                state = state with
                {
                    Name = historySnapshot.Name,
                    ExecutionType = historySnapshot.ExecutionType
                };
            if (StoreModuleAvailability.IsAvailable(state, settings))
                tasks.Add(state);
        }
        // Second pass over the day's Number/Text history snapshots, for completed answers whose
        // task did not end up in the list, such as a definition now inactive or no longer due.
        foreach (var group in data.TaskHistorySnapshots
                     .Where(h =>
                         h.WorkDate == workDate &&
                         h.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text)
                     .GroupBy(h => h.TaskDefinitionId))
        {
            // Duplicate snapshots throw even for tasks already listed, since this check runs
            // before the skip.
            if (group.Count() != 1) throw new InvalidOperationException("Ambiguous task history snapshot.");
            if (tasks.Any(t => t.Id == group.Key)) continue;
            var matches = data.TaskExecutions.Where(e => e.TaskDefinitionId == group.Key && e.WorkDate == workDate).ToArray();
            if (matches.Length > 1) throw new InvalidOperationException("Ambiguous task execution.");
            var execution = matches.SingleOrDefault();
            // Only tasks with a completed execution that day are shown from history alone.
            if (execution?.Completed != true) continue;
            var historySnapshot = group.Single();
            // Everything descriptive comes from the snapshot; temperature fields are null because
            // only Number/Text snapshots reach here.
            var state = new TodayTaskState(
                historySnapshot.TaskDefinitionId,
                historySnapshot.Name,
                historySnapshot.Description,
                historySnapshot.DayBlock,
                historySnapshot.ExecutionType,
                historySnapshot.ScheduleType,
                historySnapshot.ScheduledTime,
                true,
                execution.CompletedAtUtc,
                TemperatureC: null,
                HumidityPercent: null,
                RecordedAtUtc: null,
                CompletedAtUtcOffsetMinutes: execution.CompletedAtUtcOffsetMinutes,
                RecordedAtUtcOffsetMinutes: null,
                OneTimeDate: historySnapshot.OneTimeDate,
                MetricUnit: historySnapshot.MetricUnit,
                NumberAllowsFraction: historySnapshot.NumberAllowsFraction,
                NumberMinimum: historySnapshot.NumberMinimum,
                NumberMaximum: historySnapshot.NumberMaximum,
                AnswerRequired: historySnapshot.AnswerRequired,
                TextMaxLength: historySnapshot.TextMaxLength,
                NumberAnswer: execution.NumberAnswer,
                TextAnswer: execution.TextAnswer);
            if (StoreModuleAvailability.IsAvailable(state, settings))
                tasks.Add(state);
        }
        // The gateway's generation time, not the read time, is reported as the snapshot time.
        return new ScopedChecklistSnapshot(
            scope,
            data.GeneratedAtUtc,
            new TodayChecklistSnapshot(workDate, tasks),
            null,
            null);
    }

    /// <summary>
    /// Passes only for an administrator user account whose organization and selected store match
    /// the scope and whose store list contains that store; a null session, a different product id
    /// in the scope, or a session product id other than null or this one throws.
    /// </summary>
    private void EnsureScope(NotificationScope scope, OnlineSession? session)
    {
        if (session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Administrator } &&
            productId == "zalderel-checklist" &&
            scope.ProductId == productId &&
            session.OrganizationId == scope.OrganizationId &&
            session.SelectedStoreLocationId == scope.StoreLocationId &&
            session.StoreLocations.Any(s => s.Id == scope.StoreLocationId) &&
            (session.ProductId is null || session.ProductId == productId))
            return;
        throw new InvalidOperationException("Notification scope is not authorized.");
    }
}
