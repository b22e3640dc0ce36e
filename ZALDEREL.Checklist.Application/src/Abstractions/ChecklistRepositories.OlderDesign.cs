/*
 * Declares the storage contracts the checklist application uses, with one interface per kind of
 * record: task definitions and their schedule windows, executions, timed executions, temperature
 * and humidity readings, operator signatures and the stored signer name, reminders and their
 * setting, and operator instruction versions. Lookups keyed by a task definition id and a work
 * date tie a record to one task on one day, and nullable returns leave callers to handle no match.
 * Most record kinds are written through a single AppendAsync. Task definitions also take bulk
 * catalog saves and targeted updates, and every method is asynchronous with an optional
 * cancellation token.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface ITaskDefinitionRepository
{
    Task<TaskDefinition?> GetByIdAsync(Guid taskDefinitionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TaskDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TaskDefinition>> GetEnabledAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetEnabledAsync, this narrows definitions by a work date; which ones apply on that
    /// date is left to the implementation.
    /// </summary>
    Task<IReadOnlyList<TaskDefinition>> GetApplicableAsync(DateOnly workDate, CancellationToken cancellationToken = default);

    Task<TaskReference?> GetReferenceByDefinitionIdAsync(
        Guid taskDefinitionId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TaskDefinition>> LoadForCatalogImportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the prepared catalog changes and the schedule windows in one call, so an
    /// implementation can store both together.
    /// </summary>
    Task SavePreparedChangesAsync(
        PreparedTaskCatalogChanges preparedChanges,
        IEnumerable<TaskScheduleWindow> scheduleWindows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the flag on a single definition by id instead of saving a whole definition.
    /// </summary>
    Task SetEnabledAsync(Guid taskDefinitionId, bool isEnabled, CancellationToken cancellationToken = default);
    Task AddAsync(TaskDefinition taskDefinition, CancellationToken cancellationToken = default);
    Task AddScheduleWindowAsync(TaskScheduleWindow scheduleWindow, CancellationToken cancellationToken = default);
    Task UpdateScheduleWindowAsync(TaskScheduleWindow scheduleWindow, CancellationToken cancellationToken = default);
}

public interface ITaskExecutionRepository
{
    Task AppendAsync(TaskExecution taskExecution, CancellationToken cancellationToken = default);

    Task<TaskExecution?> GetLatestByDefinitionAndDateAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}

public interface ITemperatureHumidityReadingRepository
{
    Task AppendAsync(TemperatureHumidityReading reading, CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed only by work date, not by task, so one reading stands for the whole day.
    /// </summary>
    Task<TemperatureHumidityReading?> GetLatestReadingAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}

public interface ITimedTaskExecutionRepository
{
    Task AppendAsync(TimedTaskExecution execution, CancellationToken cancellationToken = default);

    Task<TimedTaskExecution?> GetByDefinitionAndDateAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}

public interface IOperatorSignatureRepository
{
    Task AppendAsync(OperatorSignature signature, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most one signature for the task and day, and the nullable result allows for none.
    /// </summary>
    Task<OperatorSignature?> GetActiveByTaskDefinitionAndDateAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}

public interface IOperatorSignatureNameRepository
{
    /// <summary>
    /// The name is a single value tied to no task or date; SaveNameAsync writes it, and this reads
    /// it back or yields null.
    /// </summary>
    Task<string?> GetActiveNameAsync(CancellationToken cancellationToken = default);
    Task SaveNameAsync(string name, CancellationToken cancellationToken = default);
}

public interface ITaskReminderRepository
{
    Task AppendAsync(TaskReminder reminder, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other per-task-and-date lookups this returns a list, so one task can have several
    /// reminders on the same work date.
    /// </summary>
    Task<IReadOnlyList<TaskReminder>> GetByDefinitionAndDateAsync(
        Guid taskDefinitionId,
        DateOnly workDate,
        CancellationToken cancellationToken = default);
}

public interface ITaskReminderSettingRepository
{
    /// <summary>
    /// Takes no key, so the implementation alone decides which stored setting is the active one.
    /// </summary>
    Task<TaskReminderSetting?> GetActiveAsync(CancellationToken cancellationToken = default);
    Task AppendAsync(TaskReminderSetting setting, CancellationToken cancellationToken = default);
}

public interface IOperatorInstructionVersionRepository
{
    Task<OperatorInstructionVersion?> GetActiveAsync(CancellationToken cancellationToken = default);
    Task AppendAsync(OperatorInstructionVersion version, CancellationToken cancellationToken = default);
}
