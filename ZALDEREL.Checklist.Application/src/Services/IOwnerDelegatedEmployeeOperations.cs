using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Sends the delegated employee's changes straight to the server.
/// </summary>
public interface IOwnerDelegatedEmployeeOperations
{
    bool IsOnline { get; }

    event EventHandler? ConnectivityChanged;

    Task SetTaskCompletionAsync(TaskDefinition task, DateOnly workDate, bool completed, DateTimeOffset changedAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// False when the server already held a reading for that period.
    /// </summary>
    Task<bool> SaveClimateAsync(TaskDefinition task, DateOnly workDate, decimal temperatureC, decimal humidityPercent, DateTimeOffset recordedAt, CancellationToken cancellationToken = default);

    Task SaveMetricAnswerAsync(TaskDefinition task, DateOnly workDate, decimal? numberAnswer, string? textAnswer, DateTimeOffset changedAt, string definitionFingerprint, CancellationToken cancellationToken = default);

    Task<Guid> CreateInternalTaskAsync(TaskDefinition task, CancellationToken cancellationToken = default);

    Task<bool> ReconnectAsync(CancellationToken cancellationToken = default);
}
