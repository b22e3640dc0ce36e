using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface ITodayChecklistService
{
    /// <summary>
    /// The tasks of the current store that apply on the work date, with their completion state.
    /// </summary>
    Task<TodayChecklistSnapshot> GetForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default);

    Task SetCheckboxCompletionAsync(Guid taskId, DateOnly workDate, bool isCompleted, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the values as typed; a value that is not a number is refused with a
    /// ChecklistValidationException.
    /// </summary>
    Task<TemperatureHumiditySaveResult> SaveTemperatureHumidityAsync(Guid taskId, DateOnly workDate, string temperatureText, string humidityText, CancellationToken cancellationToken = default);

    Task<MetricAnswerSaveResult> SaveMetricAnswerAsync(Guid taskId, DateOnly workDate, string answerText, CancellationToken cancellationToken = default);
}
