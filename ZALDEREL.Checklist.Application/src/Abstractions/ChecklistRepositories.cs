using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Abstractions;

/// <summary>
/// Storage for the current store's task catalog.
/// </summary>
public interface ITaskDefinitionRepository
{
    /// <summary>
    /// Active and inactive tasks; archived ones only when asked for.
    /// </summary>
    Task<IReadOnlyList<TaskDefinition>> GetAllAsync(bool includeArchived = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The active tasks whose schedule applies on the work date.
    /// </summary>
    Task<IReadOnlyList<TaskDefinition>> GetScheduledForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default);

    Task<TaskDefinition?> GetByIdAsync(Guid taskDefinitionId, CancellationToken cancellationToken = default);

    Task<int> GetNextDisplayOrderAsync(TaskDayBlock dayBlock, CancellationToken cancellationToken = default);

    Task AddAsync(TaskDefinition taskDefinition, CancellationToken cancellationToken = default);

    Task UpdateAsync(TaskDefinition taskDefinition, CancellationToken cancellationToken = default);

    Task SetActiveAsync(Guid taskDefinitionId, bool isActive, DateTime updatedAtUtc, CancellationToken cancellationToken = default);

    Task ArchiveAsync(Guid taskDefinitionId, DateTime archivedAtUtc, CancellationToken cancellationToken = default);
}

/// <summary>
/// One execution per task and work date in the current store.
/// </summary>
public interface ITaskExecutionRepository
{
    Task<IReadOnlyList<TaskExecution>> GetForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default);

    Task SetCompletionAsync(Guid taskDefinitionId, DateOnly workDate, bool completed, DateTimeOffset changedAt, CancellationToken cancellationToken = default);

    Task SaveMetricAnswerAsync(Guid taskDefinitionId, DateOnly workDate, decimal? numberAnswer, string? textAnswer, DateTimeOffset changedAt, CancellationToken cancellationToken = default);
}

public interface ITemperatureHumidityReadingRepository
{
    Task<IReadOnlyList<TemperatureHumidityReading>> GetForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both dates are included.
    /// </summary>
    Task<IReadOnlyList<TemperatureHumidityReading>> GetForDateRangeAsync(DateOnly firstWorkDate, DateOnly lastWorkDate, CancellationToken cancellationToken = default);

    Task<TemperatureHumidityReading?> GetLatestAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the reading and the completion of its task together.
    /// </summary>
    Task SaveWithCompletionAsync(TemperatureHumidityReading reading, TaskExecution completion, CancellationToken cancellationToken = default);
}
