/*
 * Downloads one store location's bootstrap data set from a remote gateway, checks it and writes it
 * into the local store. BootstrapAsync makes up to MaximumAttempts fetches within one total time
 * budget, and each fetch also has its own timeout. Between attempts it waits a fixed delay,
 * stretched by a Retry-After hint and random jitter, and it logs every attempt with its outcome. A
 * failed gateway status becomes a result status and message, while a successful payload must pass
 * IsValid before the local applier receives it. Branding and the store's UTC offset go to the
 * optional sinks only after a successful local apply.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Each optional dependency either falls back to a default below or, for the session, branding and
/// delegated-mode contexts, is skipped through null checks.
/// </summary>
public sealed class StoreBootstrapService(
    IStoreBootstrapGateway gateway,
    ILocalStoreBootstrapApplier localApplier,
    StoreBootstrapRetryOptions? retryOptions = null,
    TimeProvider? timeProvider = null,
    INetworkDiagnosticLog? diagnosticLog = null,
    IOnlineSessionContext? sessionContext = null,
    IBrandProfileSink? brandProfileSink = null,
    IOwnerDelegatedEmployeeModeContext? delegatedMode = null) : IStoreBootstrapService
{
    /// <summary>
    /// Missing retry options, clock and log are replaced with defaults, so the rest of the class
    /// never null-checks these three.
    /// </summary>
    private readonly StoreBootstrapRetryOptions _retry = retryOptions ?? StoreBootstrapRetryOptions.Default;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly INetworkDiagnosticLog _log = diagnosticLog ?? NullNetworkDiagnosticLog.Instance;
    /// <summary>
    /// Gives the diagnostic log a label for the caller's principal type, and falls back to
    /// "unknown" when there is no session or the type is neither of the two known values.
    /// </summary>
    private string Principal => sessionContext?.Session?.PrincipalType is RuntimePrincipalType.StoreDevice ? "store-device" : sessionContext?.Session?.PrincipalType is RuntimePrincipalType.UserAccount ? "owner-user" : "unknown";

    public Task<StoreBootstrapResult> BootstrapAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
        => BootstrapAsync(storeLocationId, null, cancellationToken);

    /// <summary>
    /// Only one result is ever returned; failures come back as statuses with a message, and only
    /// cancellation by the caller escapes as an exception.
    /// </summary>
    public async Task<StoreBootstrapResult> BootstrapAsync(
        Guid storeLocationId,
        IProgress<StoreBootstrapProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // Elapsed time and Task.Delay both use the injected TimeProvider, so the budget checks and
        // the waits follow the same clock.
        var started = _timeProvider.GetTimestamp();
        StoreBootstrapGatewayResult? fetched = null;
        TimeSpan? retryAfter = null;
        // The loop ends early through break on a non-transient status or on the last attempt, and
        // it returns BudgetExceeded once the total budget is spent.
        for (var attempt = 1; attempt <= _retry.MaximumAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var elapsed = _timeProvider.GetElapsedTime(started);
            var remainingBudget = _retry.TotalBudget - elapsed;
            if (remainingBudget <= TimeSpan.Zero) return BudgetExceeded();
            if (attempt > 1)
            {
                // Attempt 2 uses SecondAttemptDelay, and attempt 3 and every later one use
                // ThirdAttemptDelay.
                var delay = attempt == 2 ? _retry.SecondAttemptDelay : _retry.ThirdAttemptDelay;
                // A Retry-After hint from a rate-limited response can only lengthen the wait. With
                // a 2 s delay and a 5 s hint the wait is 5 s, and with a 10 s hint against a 15 s
                // delay it stays 15 s.
                if (retryAfter is { } hintedDelay && hintedDelay > delay) delay = hintedDelay;
                // Jitter is a uniform random value in [0, MaximumJitter), and it is zero when
                // jitter is disabled or set below zero.
                var jitterMilliseconds = _retry.MaximumJitter <= TimeSpan.Zero
                    ? 0
                    : Random.Shared.NextDouble() * _retry.MaximumJitter.TotalMilliseconds;
                var totalDelay = delay + TimeSpan.FromMilliseconds(jitterMilliseconds);
                // No retry starts when the wait alone would use up what is left of the budget.
                // With 3 s remaining, a 2 s delay plus 1.2 s jitter gives up at once instead of
                // sleeping.
                if (totalDelay >= remainingBudget) return BudgetExceeded();
                progress?.Report(new StoreBootstrapProgress(
                    attempt,
                    _retry.MaximumAttempts,
                    $"Соединение прервалось. Повторная попытка {attempt} из {_retry.MaximumAttempts}..."));
                // Caller cancellation during the wait throws out of the method without a log entry
                // or result.
                await Task.Delay(totalDelay, _timeProvider, cancellationToken);
                elapsed = _timeProvider.GetElapsedTime(started);
                remainingBudget = _retry.TotalBudget - elapsed;
                // The budget is checked again after the wait, because the real sleep can take
                // longer than planned.
                if (remainingBudget <= TimeSpan.Zero) return BudgetExceeded();
            }
            else progress?.Report(new StoreBootstrapProgress(attempt, _retry.MaximumAttempts, ProductTerminology.Current("Загрузка данных магазина...", "Загрузка данных точки...")));

            // The attempt timeout is the smaller of the configured AttemptTimeout and the
            // remaining budget. With a 20 s timeout and 7 s of budget left, this attempt gets 7 s.
            var attemptTimeout = remainingBudget < _retry.AttemptTimeout ? remainingBudget : _retry.AttemptTimeout;
            // The linked source lets this attempt's timeout cancel the fetch without cancelling
            // the caller's token; it is disposed at the end of each iteration.
            using var attemptSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptSource.CancelAfter(attemptTimeout);
            var attemptStarted = _timeProvider.GetTimestamp();
            try
            {
                fetched = await gateway.FetchAsync(storeLocationId, attemptSource.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                fetched = new(StoreBootstrapGatewayStatus.Timeout, null, null, null, null, "TimeoutException");
            }

            // These outcome labels are only for the log; the retry decision is made separately by
            // IsTransient.
            var outcome = fetched.Status switch
            {
                StoreBootstrapGatewayStatus.Success => "success",
                StoreBootstrapGatewayStatus.Timeout => "timeout",
                StoreBootstrapGatewayStatus.TransientFailure or StoreBootstrapGatewayStatus.RateLimited => "transient",
                _ => "fatal"
            };
            _log.Write(new(
                "bootstrap",
                Principal,
                "read",
                attempt,
                (long)_timeProvider.GetElapsedTime(attemptStarted).TotalMilliseconds,
                outcome,
                fetched.HttpStatusCode,
                fetched.RequestId,
                fetched.ExceptionCategory));

            // The hint is kept only after a RateLimited response, so an older hint cannot stretch
            // a wait after some other kind of failure.
            retryAfter = fetched.Status == StoreBootstrapGatewayStatus.RateLimited
                ? fetched.RetryAfter
                : null;
            // Status messages are reported only when another attempt follows.
            if (!IsTransient(fetched.Status) || attempt == _retry.MaximumAttempts) break;
            progress?.Report(new StoreBootstrapProgress(
                attempt,
                _retry.MaximumAttempts,
                "Сервер отвечает дольше обычного. Продолжаем загрузку..."));
        }

        // fetched stays null only when the loop body never runs, which means MaximumAttempts is
        // below 1.
        if (fetched is null) return BudgetExceeded();

        // A Success status with no data falls through to the default arm and is reported as
        // ServerUnavailable.
        if (fetched.Status != StoreBootstrapGatewayStatus.Success || fetched.Data is null)
        {
            // Forbidden becomes Suspended when the session's organization entitlement is
            // suspended; FailureMessage uses the same test to choose its text.
            return new(
                fetched.Status switch
                {
                    StoreBootstrapGatewayStatus.Unauthorized => StoreBootstrapStatus.Unauthorized,
                    StoreBootstrapGatewayStatus.Forbidden => sessionContext?.Session?.Entitlement?.EffectiveStatus == OrganizationEntitlementStatus.Suspended
                        ? StoreBootstrapStatus.Suspended : StoreBootstrapStatus.Forbidden,
                    StoreBootstrapGatewayStatus.CertificateFailure => StoreBootstrapStatus.CertificateFailure,
                    StoreBootstrapGatewayStatus.Rejected => StoreBootstrapStatus.Rejected,
                    StoreBootstrapGatewayStatus.MalformedResponse => StoreBootstrapStatus.MalformedResponse,
                    _ => StoreBootstrapStatus.ServerUnavailable
                },
                FailureMessage(fetched.Status, sessionContext?.Session?.Entitlement?.EffectiveStatus));
        }

        // The payload is checked against the requested location before anything is written
        // locally, so a mismatched or inconsistent data set never reaches the applier.
        if (!IsValid(fetched.Data, storeLocationId)) return new(StoreBootstrapStatus.MalformedResponse, ProductTerminology.Current("Сервер вернул некорректный набор данных магазина.", "Сервер вернул некорректный набор данных точки."));
        // The catch below turns any non-cancellation failure of the applier, or of the branding
        // and offset steps, into LocalApplyFailed.
        try
        {
            var applied = await localApplier.ApplyAsync(fetched.Data, cancellationToken);
            // Branding and the UTC offset are pushed only when the local apply succeeded, with or
            // without protected local changes.
            if (applied.Status is LocalStoreBootstrapStatus.Applied or LocalStoreBootstrapStatus.AppliedWithProtectedLocalChanges)
            {
                await TryApplyBrandAsync(fetched.Data, cancellationToken);
                delegatedMode?.ObserveStoreUtcOffset(fetched.Data.Location.Id, fetched.Data.Location.UtcOffsetMinutes);
            }
            // Any other applier status means local data blocked the load, and it is reported as
            // LocalDataProtectionRequired.
            return applied.Status switch
            {
                LocalStoreBootstrapStatus.Applied => new(StoreBootstrapStatus.Success),
                LocalStoreBootstrapStatus.AppliedWithProtectedLocalChanges => new(StoreBootstrapStatus.SuccessWithProtectedLocalChanges, $"Сохранено локальных изменений: {applied.ProtectedLocalChanges}."),
                _ => new(StoreBootstrapStatus.LocalDataProtectionRequired, "В локальной базе уже есть несинхронизированные рабочие данные. Автоматическая загрузка заблокирована, чтобы не потерять их.")
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return new(StoreBootstrapStatus.LocalApplyFailed, ProductTerminology.Current("Не удалось применить данные магазина. Локальная база оставлена без частичных изменений.", "Не удалось применить данные точки. Локальная база оставлена без частичных изменений.")); }
    }

    /// <summary>
    /// Branding is best-effort. It is skipped without a sink or a brand profile, or when validation
    /// against the listed identifier fails, and any failure other than caller cancellation is
    /// swallowed.
    /// </summary>
    private async Task TryApplyBrandAsync(StoreBootstrapData data, CancellationToken cancellationToken)
    {
        if (brandProfileSink is null || data.Brand is null
            || !ZALDEREL.Checklist.Application.Branding.BrandProfileValidator.Validate(
                data.Brand, ["mirinor-dark"]).IsValid)
        {
            return;
        }
        try
        {
            await brandProfileSink.ApplyAsync(data.OrganizationId, data.Brand, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { /* Брендинг опционален и не должен блокировать загрузку данных магазина. */ }
    }

    /// <summary>
    /// Logs the budget failure as attempt 0 with the full configured budget as its duration,
    /// whatever time was actually spent.
    /// </summary>
    private StoreBootstrapResult BudgetExceeded()
    {
        _log.Write(new(
            "bootstrap",
            Principal,
            "read",
            0,
            (long)_retry.TotalBudget.TotalMilliseconds,
            "timeout",
            null,
            null,
            "TotalBudgetExceeded"));
        return new(StoreBootstrapStatus.BudgetExceeded, "Не удалось связаться с сервером за отведённое время.");
    }

    /// <summary>
    /// Only these three statuses lead to another attempt; every other status ends the loop after
    /// one attempt.
    /// </summary>
    private static bool IsTransient(StoreBootstrapGatewayStatus status)
        => status is StoreBootstrapGatewayStatus.Timeout
            or StoreBootstrapGatewayStatus.TransientFailure
            or StoreBootstrapGatewayStatus.RateLimited;

    /// <summary>
    /// The Forbidden arm with the suspension guard must come before the plain Forbidden arm, or it
    /// would never match. Success, Timeout and the transient statuses all fall to the default
    /// message.
    /// </summary>
    private static string FailureMessage(
        StoreBootstrapGatewayStatus status,
        OrganizationEntitlementStatus? entitlementStatus) =>
        status switch
        {
            StoreBootstrapGatewayStatus.Unauthorized => "Сессия больше не действует. Выполните вход снова.",
            StoreBootstrapGatewayStatus.Forbidden when entitlementStatus == OrganizationEntitlementStatus.Suspended
                => ProductTerminology.Current("Доступ к магазину приостановлен. Подписка организации приостановлена.", "Доступ к точке приостановлен. Подписка организации приостановлена."),
            StoreBootstrapGatewayStatus.Forbidden => ProductTerminology.Current("Сервер запретил доступ к данным магазина.", "Сервер запретил доступ к данным точки."),
            StoreBootstrapGatewayStatus.CertificateFailure => "Не удалось подтвердить защищённое соединение с сервером.",
            StoreBootstrapGatewayStatus.Rejected => ProductTerminology.Current("Сервер отклонил запрос загрузки данных магазина.", "Сервер отклонил запрос загрузки данных точки."),
            StoreBootstrapGatewayStatus.MalformedResponse => ProductTerminology.Current("Сервер вернул некорректные данные магазина.", "Сервер вернул некорректные данные точки."),
            _ => "Не удалось связаться с сервером за отведённое время."
        };

    /// <summary>
    /// Checks the payload's own consistency: identifiers, names, revisions of at least 1, valid UTC
    /// offsets, and a history start no later than the UTC generation date.
    /// </summary>
    private static bool IsValid(StoreBootstrapData data, Guid requestedLocationId)
    {
        // Each collection must have non-empty, distinct Ids before the lookup sets below are built
        // from them.
        if (data.OrganizationId == Guid.Empty || data.Location.Id != requestedLocationId ||
            string.IsNullOrWhiteSpace(data.OrganizationName) || string.IsNullOrWhiteSpace(data.Location.Name) ||
            data.OrganizationRevision < 1 || data.Location.Revision < 1 ||
            !StoreLocalTimestamp.IsValidOffset(data.Location.UtcOffsetMinutes) ||
            data.StoreSettings.StoreLocationId != requestedLocationId || data.StoreSettings.Revision < 1 ||
            data.HistoryFromDate > DateOnly.FromDateTime(data.GeneratedAtUtc.UtcDateTime) ||
            !Unique(data.Employees, x => x.Id) || !Unique(data.EmployeeLocations, x => x.Id) ||
            !Unique(data.TaskDefinitions, x => x.Id) || !Unique(data.DailyRules, x => x.Id) ||
            !Unique(data.TaskExecutions, x => x.Id) || !Unique(data.TemperatureHumidityReadings, x => x.Id) ||
            !Unique(data.TaskHistorySnapshots, x => x.Id)) return false;

        // Employees and task definitions act as reference tables: employee assignments,
        // completions and location links must point at an employee, and executions, readings and
        // snapshots must point at a task.
        var employeeIds = data.Employees.Select(x => x.Id).ToHashSet();
        var taskIds = data.TaskDefinitions.Select(x => x.Id).ToHashSet();
        // Every enum field on employees and task definitions must be a defined value, task metric
        // settings must pass the shared validation, and an execution may not hold both a number
        // answer and a text answer.
        return data.Employees.All(x => x.Revision > 0 && Enum.IsDefined(x.Role) && !string.IsNullOrWhiteSpace(x.DisplayName)) &&
            data.EmployeeLocations.All(x => x.Revision > 0 && employeeIds.Contains(x.EmployeeId)) &&
            data.TaskDefinitions.All(x => MetricTaskValidation.ValidateConfiguration(
                x.MetricUnit,
                x.NumberMinimum,
                x.NumberMaximum,
                x.TextMaxLength) is null && x.Revision > 0 && !string.IsNullOrWhiteSpace(x.Name)
                && Enum.IsDefined(x.DayBlock) && Enum.IsDefined(x.ExecutionType) && Enum.IsDefined(x.ScheduleType)
                && (x.AssignedEmployeeId is null || employeeIds.Contains(x.AssignedEmployeeId.Value))) &&
            data.DailyRules.All(x => x.Revision > 0 && !string.IsNullOrWhiteSpace(x.Title)) &&
            data.TaskExecutions.All(x =>
                (x.NumberAnswer is null || x.TextAnswer is null)
                && x.TextAnswer?.Length is null or <= MetricTaskValidation.MaximumTextLength
                && x.Revision > 0
                && taskIds.Contains(x.TaskDefinitionId)
                && StoreLocalTimestamp.IsValidOffset(x.CompletedAtUtcOffsetMinutes)
                && (x.CompletedByEmployeeId is null || employeeIds.Contains(x.CompletedByEmployeeId.Value))) &&
            data.TemperatureHumidityReadings.All(x =>
                x.Revision > 0
                && taskIds.Contains(x.TaskDefinitionId)
                && x.HumidityPercent is >= 0m and <= 100m
                && StoreLocalTimestamp.IsValidOffset(x.RecordedAtUtcOffsetMinutes)) &&
            data.TaskHistorySnapshots.All(x =>
                MetricTaskValidation.ValidateConfiguration(
                    x.MetricUnit,
                    x.NumberMinimum,
                    x.NumberMaximum,
                    x.TextMaxLength) is null
                && taskIds.Contains(x.TaskDefinitionId)
                && !string.IsNullOrWhiteSpace(x.Name));
    }

    /// <summary>
    /// True for an empty sequence. Otherwise every key must be non-empty and distinct, and the
    /// source is enumerated three times, so it should be a materialized collection.
    /// </summary>
    internal static bool Unique<T>(IEnumerable<T> source, Func<T, Guid> key)
        => source.Select(key).All(id => id != Guid.Empty) && source.Select(key).Distinct().Count() == source.Count();
}
