/*
 * Turns one history task record into read-only display strings. It produces a block label, planned
 * time, status, a completion time, and an answer line for number and text tasks. Temperature and
 * humidity tasks get a child list of ClimateHistoryItemViewModel rows, one per reading. When such
 * a task has no readings, the list holds the shared NoData row. Timestamps are rebuilt from UTC
 * plus the stored offset, and " UTC" is appended when no offset was recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class HistoryTaskItemViewModel
{
    /// <summary>
    /// Russian culture is used for number formatting, so the decimal separator is a comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo RussianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public HistoryTaskItemViewModel(HistoryTaskRecord task)
    {
        Name = task.Name;
        IsCompleted = task.IsCompleted;
        IsMeasurement = task.ExecutionType == TaskExecutionType.TemperatureHumidity;
        IsMetric = task.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text;
        // Cases are tried in order. A number with an answer is formatted by MetricNumberPolicy,
        // followed by a space and the unit when one is set. Non-empty text is shown as entered. A
        // number or text task without an answer shows whether it was completed, and other task
        // types show nothing.
        MetricAnswerText = task.ExecutionType switch
        {
            TaskExecutionType.Number when task.NumberAnswer is not null =>
                MetricNumberPolicy.FormatAnswer(task.NumberAnswer.Value, task.MetricUnit, RussianCulture)
                + (string.IsNullOrWhiteSpace(task.MetricUnit) ? string.Empty : $" {task.MetricUnit}"),
            TaskExecutionType.Text when !string.IsNullOrEmpty(task.TextAnswer) => task.TextAnswer!,
            TaskExecutionType.Number or TaskExecutionType.Text =>
                task.IsCompleted ? "Выполнено без ответа" : "Ответ не указан",
            _ => string.Empty
        };
        BlockText = task.DayBlock switch
        {
            TaskDayBlock.Morning => "Утро",
            TaskDayBlock.Day => "Днём",
            TaskDayBlock.Closing => "Перед закрытием",
            TaskDayBlock.Scheduled => "По графику",
            _ => "Другой блок"
        };
        // The colon is escaped so the time-of-day format prints as, for example, "По плану:
        // 09:30".
        ScheduledTimeText = task.ScheduledTime is null
            ? string.Empty
            : $"По плану: {task.ScheduledTime:HH\\:mm}";
        StatusText = IsCompleted ? "Выполнено" : "Не выполнено";
        var completedAt = StoreLocalTimestamp.Restore(task.CompletedAtUtc, task.CompletedAtUtcOffsetMinutes);
        // Measurement tasks skip this line because each reading carries its own timestamp.
        CompletionTimeText = IsCompleted && !IsMeasurement && completedAt is not null
            ? $"Выполнено: {completedAt.Value:dd.MM.yyyy HH:mm}{LegacyUtcSuffix(task.CompletedAtUtcOffsetMinutes)}"
            : string.Empty;

        // Non-measurement tasks get an empty list and return before any readings are read.
        if (!IsMeasurement)
        {
            Measurements = Array.Empty<ClimateHistoryItemViewModel>();
            return;
        }

        // A measurement task with no readings still shows one "no data" row, so its list is never
        // empty.
        Measurements = task.ClimateReadings.Count > 0
            ? task.ClimateReadings.Select(reading => new ClimateHistoryItemViewModel(reading)).ToList()
            : new[] { ClimateHistoryItemViewModel.NoData };
    }

    public string Name { get; }
    public string BlockText { get; }
    public string ScheduledTimeText { get; }
    public string StatusText { get; }
    public string CompletionTimeText { get; }
    public bool IsCompleted { get; }
    public bool IsMeasurement { get; }

    public bool IsMetric { get; }
    public string MetricAnswerText { get; }
    public IReadOnlyList<ClimateHistoryItemViewModel> Measurements { get; }

    /// <summary>
    /// A missing offset appends " UTC" to the shown time; when an offset is stored, nothing is
    /// appended.
    /// </summary>
    private static string LegacyUtcSuffix(short? offsetMinutes)
        => offsetMinutes is null ? " UTC" : string.Empty;
}

public sealed class ClimateHistoryItemViewModel
{
    /// <summary>
    /// Used only to build the shared NoData placeholder row.
    /// </summary>
    private ClimateHistoryItemViewModel()
    {
        MeasurementText = "Нет данных";
        MeasurementTimeText = string.Empty;
    }

    public ClimateHistoryItemViewModel(ClimateHistoryRecord reading)
    {
        // The reading time is rebuilt from its UTC value and stored offset.
        var recordedAt = StoreLocalTimestamp.Restore(reading.RecordedAtUtc, reading.RecordedAtUtcOffsetMinutes)!.Value;
        // The "0.##" format shows at most two decimals in ru-RU style, so 21.456 becomes "21,46"
        // and 40.0 becomes "40".
        MeasurementText =
            $"Температура: {reading.TemperatureC.ToString("0.##", RussianCulture)} °C   •   "
            + $"Влажность: {reading.HumidityPercent.ToString("0.##", RussianCulture)} %";
        MeasurementTimeText = $"Запись: {recordedAt:dd.MM.yyyy HH:mm}"
            + (reading.RecordedAtUtcOffsetMinutes is null ? " UTC" : string.Empty);
    }

    private static readonly System.Globalization.CultureInfo RussianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public string MeasurementText { get; }
    public string MeasurementTimeText { get; }

    /// <summary>
    /// A single shared placeholder instance that every reading-less measurement task reuses.
    /// </summary>
    public static ClimateHistoryItemViewModel NoData { get; } = new();
}
