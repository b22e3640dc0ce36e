/*
 * Gathers in one asynchronous contract the reads and writes the checklist application needs across
 * the task catalog, executions, timed executions, reminders, readings, signatures, the signer name
 * and instruction versions. Reads are lookups by task definition id and work date, or by date
 * alone, with nullable results where a record may be missing. Each write takes a single draft
 * object, and several writes hand back the stored entity or a result record.
 * BuildTodayProjectionAsync assembles a snapshot for a single work date.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface IChecklistApplicationStore
{
    Task<OperatorInstructionVersion?> GetActiveOperatorInstructionVersionAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TaskDefinition>> LoadTaskCatalogAsync(CancellationToken cancellationToken = default);

    Task<TaskReference?> GetTaskReferenceAsync(
        Guid taskDefinitionId,
        CancellationToken cancellationToken = default);

    Task<TaskReminderSetting?> GetActiveTaskReminderSettingAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies one list of times under a single save timestamp and returns task definitions from
    /// the same call.
    /// </summary>
    Task<IReadOnlyList<TaskDefinition>> ApplyTimesToWorkingDayAsync(
        IReadOnlyList<TimeOnly> workingDayTimes,
        DateTimeOffset savedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Despite "Today" in the name, the day comes from the workDate argument.
    /// </summary>
    Task<IReadOnlyList<TaskReminder>> GetRemindersForTodayAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TimedTaskExecution>> GetTimedExecutionsForDateAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TaskDefinition>> GetApplicableTasksForDateAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TaskExecution>> GetExecutionsForDateAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one execution for a task and date, while GetExecutionsForDateAsync returns every
    /// execution for the date.
    /// </summary>
    Task<TaskExecution?> GetLatestExecutionAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<TemperatureHumidityReading?> GetLatestTemperatureHumidityReadingAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<OperatorSignature?> GetActiveOperatorSignatureAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    Task<string?> GetActiveOperatorSignatureNameAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes one entry by id and returns nothing, unlike CreateCatalogEntryAsync, which returns
    /// the created definition.
    /// </summary>
    Task SetCatalogEntryEnabledAsync(
        Guid taskDefinitionId,
        bool isEnabled,
        CancellationToken cancellationToken = default);

    Task<TaskDefinition> CreateCatalogEntryAsync(
        CatalogEntryCreateDraft draft,
        CancellationToken cancellationToken = default);

    Task<OperatorInstructionVersion> SaveOperatorInstructionVersionAsync(
        OperatorInstructionVersionSaveDraft draft,
        CancellationToken cancellationToken = default);

    Task<TaskReminderSetting> SaveTaskReminderSettingAsync(
        TaskReminderSettingSaveDraft draft,
        CancellationToken cancellationToken = default);

    Task SaveExecutionAsync(
        ExecutionSaveDraft draft,
        CancellationToken cancellationToken = default);

    Task<TimedTaskExecution> SaveTimedExecutionAsync(
        TimedTaskSaveDraft draft,
        CancellationToken cancellationToken = default);

    Task<TaskReminder> SaveReminderAsync(
        ReminderSaveDraft draft,
        CancellationToken cancellationToken = default);

    Task<TodayProjectionSnapshot> BuildTodayProjectionAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a TemperatureHumiditySaveResult, not the entity, and its AlreadyRecorded flag
    /// defaults to false.
    /// </summary>
    Task<TemperatureHumiditySaveResult> SaveTemperatureHumiditySnapshotAsync(
        TemperatureHumiditySaveDraft draft,
        CancellationToken cancellationToken = default);

    Task SaveOperatorSignatureAsync(
        OperatorSignatureSaveDraft draft,
        CancellationToken cancellationToken = default);

    Task SaveOperatorSignatureNameAsync(
        OperatorSignatureNameSaveDraft draft,
        CancellationToken cancellationToken = default);
}
