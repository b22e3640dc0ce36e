/*
 * Reads one work date's checklist and saves three kinds of answers: checkbox completion, a
 * temperature and humidity reading, and a number or text metric. A read first reconciles one-time
 * tasks, then joins the scheduled tasks with that date's executions and latest readings. Every
 * save first parses or validates its input, calls the completion policy for the date, and takes
 * the local time once. It then writes through the delegated operations when delegated mode is
 * active, or through the local repositories otherwise. An InvalidOperationException from that
 * write becomes a ChecklistValidationException, or, for metric answers, a failed result.
 */
using System.Globalization;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// The current store's checklist for one work date, and the answers given to it. Changes are
/// stored locally, or in delegated mode sent straight to the server.
/// </summary>
public sealed class TodayChecklistService(
    ITaskDefinitionRepository tasks,
    ITaskExecutionRepository executions,
    ITemperatureHumidityReadingRepository readings,
    IStoreTaskCompletionPolicy completionPolicy,
    IOnlineSessionContext sessionContext,
    TimeProvider timeProvider,
    IOneTimeTaskLifecycleService? oneTimeTasks = null,
    IOwnerDelegatedEmployeeModeContext? delegatedMode = null,
    IOwnerDelegatedEmployeeOperations? delegatedOperations = null) : ITodayChecklistService
{
    /// <summary>
    /// Used by ParseNumber after a comma is turned into a point. Only a leading sign and a decimal
    /// point are allowed, so "21,5" parses to 21.5, while "1 000" and "1e3" give null.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public async Task<TodayChecklistSnapshot> GetForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default)
    {
        // Reconciling before the query lets the scheduled list reflect one-time task lifecycle
        // changes. Without the service, this step is skipped.
        if (oneTimeTasks is not null)
            await oneTimeTasks.ReconcileAsync(cancellationToken);

        var scheduled = await tasks.GetScheduledForDateAsync(workDate, cancellationToken);
        // Keyed by task, so at most one execution per task may come back for the date.
        // ToDictionary throws on a second one.
        var executionsByTask = (await executions.GetForDateAsync(workDate, cancellationToken))
            .ToDictionary(execution => execution.TaskDefinitionId);
        // Readings come oldest first, so the last one of a task is its latest.
        var latestReadings = (await readings.GetForDateAsync(workDate, cancellationToken))
            .GroupBy(reading => reading.TaskDefinitionId)
            .ToDictionary(group => group.Key, group => group.Last());

        return new TodayChecklistSnapshot(workDate, scheduled.Select(task =>
        {
            // A task with no execution or reading gets nulls for all answer fields.
            executionsByTask.TryGetValue(task.Id, out var execution);
            latestReadings.TryGetValue(task.Id, out var reading);
            // A task counts as done if its execution is completed or if any reading exists, and
            // the time falls back to the reading's. For example, a climate task with a reading at
            // 09:10 and no execution shows as completed at 09:10.
            return new TodayTaskState(
                task.Id,
                task.Name,
                task.Description ?? string.Empty,
                task.DayBlock,
                task.ExecutionType,
                task.ScheduleType,
                task.ScheduledTime,
                execution?.Completed == true || reading is not null,
                execution?.CompletedAtUtc ?? reading?.RecordedAtUtc,
                reading?.TemperatureC,
                reading?.HumidityPercent,
                reading?.RecordedAtUtc,
                execution?.CompletedAtUtcOffsetMinutes,
                reading?.RecordedAtUtcOffsetMinutes,
                task.OneTimeDate,
                task.MetricUnit,
                task.NumberAllowsFraction,
                task.NumberMinimum,
                task.NumberMaximum,
                task.AnswerRequired,
                task.TextMaxLength,
                execution?.NumberAnswer,
                execution?.TextAnswer);
        }).ToList());
    }

    public async Task SetCheckboxCompletionAsync(Guid taskId, DateOnly workDate, bool isCompleted, CancellationToken cancellationToken = default)
    {
        // The policy runs before anything is written.
        await completionPolicy.EnsureCanChangeCompletionAsync(workDate, cancellationToken);
        var now = timeProvider.GetLocalNow();
        try
        {
            // The delegated call needs the whole task definition, so an unknown id fails there
            // with a validation error. The local path passes only the id.
            if (Delegated is { } operations)
                await operations.SetTaskCompletionAsync(await RequireTaskAsync(taskId, cancellationToken), workDate, isCompleted, now, cancellationToken);
            else
                await executions.SetCompletionAsync(taskId, workDate, isCompleted, now, cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            throw new ChecklistValidationException(exception.Message);
        }
    }

    public async Task<TemperatureHumiditySaveResult> SaveTemperatureHumidityAsync(
        Guid taskId,
        DateOnly workDate,
        string temperatureText,
        string humidityText,
        CancellationToken cancellationToken = default)
    {
        // Both numbers are parsed and the humidity range is checked before the policy, so input
        // errors surface first. For example, "abc" or an empty string gives null and throws here.
        var temperature = ParseNumber(temperatureText)
            ?? throw new ChecklistValidationException("Введите температуру числом, например 21,5.");
        var humidity = ParseNumber(humidityText)
            ?? throw new ChecklistValidationException("Введите влажность числом, например 45.");
        // Both 0 and 100 are accepted. Temperature has no bounds.
        if (humidity is < 0m or > 100m)
            throw new ChecklistValidationException("Влажность должна быть от 0 до 100 %.");
        await completionPolicy.EnsureCanChangeCompletionAsync(workDate, cancellationToken);

        var now = timeProvider.GetLocalNow();
        // The same offset and timestamp go on the reading and on the completion, so both show one
        // local time.
        var offset = StoreLocalTimestamp.GetOffsetMinutes(now);
        try
        {
            if (Delegated is { } operations)
            {
                // A false return means the server already holds a reading. It is reported as
                // already recorded, but with the values that were typed.
                var stored = await operations.SaveClimateAsync(await RequireTaskAsync(taskId, cancellationToken), workDate, temperature, humidity, now, cancellationToken);
                return new TemperatureHumiditySaveResult(temperature, humidity, now.UtcDateTime, offset, !stored);
            }

            // The reading and a completed execution are saved in one call, so a reading always
            // marks the task done.
            await readings.SaveWithCompletionAsync(
                new TemperatureHumidityReading
                {
                    Id = Guid.NewGuid(),
                    TaskDefinitionId = taskId,
                    WorkDate = workDate,
                    TemperatureC = temperature,
                    HumidityPercent = humidity,
                    RecordedAtUtc = now.UtcDateTime,
                    RecordedAtUtcOffsetMinutes = offset,
                    CreatedAtUtc = now.UtcDateTime,
                    UpdatedAtUtc = now.UtcDateTime
                },
                new TaskExecution
                {
                    Id = Guid.NewGuid(),
                    TaskDefinitionId = taskId,
                    WorkDate = workDate,
                    Completed = true,
                    CompletedAtUtc = now.UtcDateTime,
                    CompletedAtUtcOffsetMinutes = offset,
                    CreatedAtUtc = now.UtcDateTime,
                    UpdatedAtUtc = now.UtcDateTime
                },
                cancellationToken);
            return new TemperatureHumiditySaveResult(temperature, humidity, now.UtcDateTime, offset);
        }
        catch (TemperatureHumidityAlreadyRecordedException recorded)
        {
            // The period already has a reading: the stored one is shown instead of the typed one.
            var reading = recorded.Reading;
            // A stored reading without an offset borrows the current one.
            return new TemperatureHumiditySaveResult(reading.TemperatureC, reading.HumidityPercent, reading.RecordedAtUtc,
                reading.RecordedAtUtcOffsetMinutes ?? offset, AlreadyRecorded: true);
        }
        catch (InvalidOperationException exception)
        {
            throw new ChecklistValidationException(exception.Message);
        }
    }

    public async Task<MetricAnswerSaveResult> SaveMetricAnswerAsync(
        Guid taskId,
        DateOnly workDate,
        string answerText,
        CancellationToken cancellationToken = default)
    {
        // A missing task throws. Every input problem below instead returns a failed result with a
        // message.
        var task = await RequireTaskAsync(taskId, cancellationToken);
        decimal? number = null;
        string? text = null;
        if (task.ExecutionType == TaskExecutionType.Number)
        {
            // A blank answer to an optional number task passes with a null number and no
            // validation.
            if (!string.IsNullOrWhiteSpace(answerText))
            {
                number = ParseNumber(answerText);
                if (number is null)
                    return new MetricAnswerSaveResult(false, "Введите число.");
                // A non-null message means the number broke the task's fraction, minimum or
                // maximum rule.
                var error = MetricTaskValidation.ValidateNumber(number.Value, task.NumberAllowsFraction, task.NumberMinimum, task.NumberMaximum, task.MetricUnit);
                if (error is not null)
                    return new MetricAnswerSaveResult(false, error);
            }
            else if (task.AnswerRequired)
            {
                return new MetricAnswerSaveResult(false, "Введите числовое значение.");
            }
        }
        else if (task.ExecutionType == TaskExecutionType.Text)
        {
            // The length limit applies after trimming. With TextMaxLength 10, "  abc  " is stored
            // as "abc" of length 3.
            text = string.IsNullOrWhiteSpace(answerText) ? null : answerText.Trim();
            if (text is null && task.AnswerRequired)
                return new MetricAnswerSaveResult(false, "Введите ответ.");
            if (text?.Length > task.TextMaxLength)
                return new MetricAnswerSaveResult(false, $"Ответ не должен превышать {task.TextMaxLength} символов.");
        }
        else
        {
            // Checkbox and climate tasks take no typed answer.
            return new MetricAnswerSaveResult(false, "Задача не принимает ответ.");
        }

        await completionPolicy.EnsureCanChangeCompletionAsync(workDate, cancellationToken);
        var now = timeProvider.GetLocalNow();
        try
        {
            // The delegated call also receives the task's computed metric configuration.
            if (Delegated is { } operations)
                await operations.SaveMetricAnswerAsync(task, workDate, number, text, now, MetricDefinitionConfiguration.Compute(task), cancellationToken);
            else
                await executions.SaveMetricAnswerAsync(taskId, workDate, number, text, now, cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            // Unlike the other saves, a storage refusal here is returned as a failed result, not
            // thrown.
            return new MetricAnswerSaveResult(false, exception.Message);
        }

        return new MetricAnswerSaveResult(true);
    }

    /// <summary>
    /// Null unless the mode is active and operations were supplied. Either gap keeps writes local.
    /// </summary>
    private IOwnerDelegatedEmployeeOperations? Delegated => delegatedMode?.IsActive == true ? delegatedOperations : null;

    private async Task<TaskDefinition> RequireTaskAsync(Guid taskId, CancellationToken cancellationToken) =>
        await tasks.GetByIdAsync(taskId, cancellationToken)
            ?? throw new ChecklistValidationException("Задача текущей торговой точки не найдена.");

    /// <summary>
    /// A comma or a point separates the fraction, as typed on a Russian keyboard or not.
    /// </summary>
    private static decimal? ParseNumber(string? text) =>
        decimal.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out var value)
            ? value
            : null;
}
